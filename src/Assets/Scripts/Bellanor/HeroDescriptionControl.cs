/*
 * Fills a hero panel with name, class, level, description, regular and PvP power tooltips and
 * weapon proficiency icons, and sets which buttons and parts show from the current Mode. Assigning
 * hero runs UpdateUI. In Card or Detail mode UpdateUI also plays the intro clip and starts an
 * async load of the hero's dialog asset, which is placed under hdRoot. Start and OnDestroy pair
 * listener registration with raising and lowering the playerHud counters. OnExit either fires
 * onClosing and destroys the object in Dialog mode, or removes the current full-screen window.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Spine.Unity;

namespace Bellanor
{
    public class HeroDescriptionControl : Control
    {
        public enum Mode
        {
            Dialog,
            Card,
            Detail
        }

        public Transform                hdRoot; 

        //ui
        public RectTransform            heroDescriptionPanel;
        public RectTransform            powersContent;
        public RectTransform            pvpPowersContent;
        public RectTransform            proficienciesContent;
        public DetailHeroSkillTooltipControl   powerPrefab;
        public DetailHeroItemTypeControl       proficiencyPrefab;
        public RectTransform            heroNameContent;
        public TextMeshProUGUI          heroName; 
        public TextMeshProUGUI          heroClassType; 
        public TextMeshProUGUI          heroLevel;
        public TextMeshProUGUI          heroDescription;
        public TextMeshProUGUI          heroPowersText;
        public TextMeshProUGUI          heroPvpPowersText;
        public TextMeshProUGUI          proficiencyText;
        public Color                    profiencySColor;
        public Color                    profiencyAColor;
        public Color                    profiencyBColor;
        public Color                    profiencyCColor;
        public ButtonController         exitButton;
        public ButtonController         clickCatcher;
        public ButtonController         recruitButton;
        public ButtonController         okButton;
        public Animation                descriptionAnimation;
        public AnimationClip            descriptionIn;
        public AnimationClip            descriptionOut;
        
        /// <summary>
        /// Mode is read only while UpdateUI runs, which happens when hero is assigned, so set it
        /// first; changing it later does not refresh the buttons.
        /// </summary>
        public Mode         mode            { get; set; }
        public Action       onClosing;

        Customer            _hero;
        LoadingReference    _hd;

        public Customer hero
        {
            get { return _hero; }
            set
            {
                _hero = value;
                UpdateUI();
            }
        }
        
        protected override void Start()
        {
            base.Start();

            clickCatcher.onClick.AddListener(OnExit);
            exitButton.onClick.AddListener(OnExit);
            okButton.onClick.AddListener(OnExit);
            recruitButton.onClick.AddListener(OnRecruit);

            // The gems and gold counters are raised only when a ViewDetail exists, and OnDestroy
            // repeats the same check when lowering them, so the counts stay paired.
            Game.instance.playerHud.shortMenu++;
            if (Game.instance.views.GetView<ViewDetail>() != null)
            {
                Game.instance.playerHud.showGemsMode++;
                Game.instance.playerHud.showGoldMode++;
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // _hd exists only if the panel was shown in Card or Detail mode; its handler is
            // detached before Unload so no result reaches this control after destruction.
            if (_hd != null)
            {
                _hd.OnAsyncResult -= OnSplineLoadingResult;
                _hd.Unload();
            }

            clickCatcher.onClick.RemoveListener(OnExit);
            exitButton.onClick.RemoveListener(OnExit);
            okButton.onClick.RemoveListener(OnExit);
            recruitButton.onClick.RemoveListener(OnRecruit);

            // ViewCreate is used to get the hero description view, which is shut down together
            // with this control.
            ViewHeroDescription viewHeroDescription = Game.instance.views.ViewCreate<ViewHeroDescription>();
            if (viewHeroDescription != null)
                viewHeroDescription.ViewShutdown();

            Game.instance.playerHud.shortMenu--;
            if (Game.instance.views.GetView<ViewDetail>() != null)
            {
                Game.instance.playerHud.showGemsMode--;
                Game.instance.playerHud.showGoldMode--;
            }
        }

        void UpdateUI()
        {
            UpdateHeroDescription();
            UpdateHeroPowers();
            UpdateHeroProficiencies();

            // Card shows Recruit; Dialog and Detail show OK; the animated hero and the name header
            // appear only in Card and Detail.
            recruitButton.gameObject.SetActive(mode == Mode.Card);
            okButton.gameObject.SetActive(mode == Mode.Dialog || mode == Mode.Detail);
            hdRoot.gameObject.SetActive( mode == Mode.Card || mode == Mode.Detail );
            heroNameContent.gameObject.SetActive( mode == Mode.Card || mode == Mode.Detail );

            if(mode == Mode.Card || mode == Mode.Detail)
            {
                // The intro is started only when no clip is playing, so a repeated UpdateUI does
                // not restart a running animation.
                if(!descriptionAnimation.isPlaying)
                    descriptionAnimation.Play(descriptionIn.name);

                UpdateHero();
                recruitButton.title = Game.instance.text.GetText("recruit_hero");
                recruitButton.text  = Utils.abreviateNumber(hero.data.recruit);
                // Recruit is enabled when gold is at least the cost, e.g. 500 gold with cost 500
                // enables it; this is checked only when UpdateUI runs.
                recruitButton.interactable = Game.instance.user.Gold >= hero.data.recruit;
            }
            else
                okButton.text = Game.instance.text.GetText("ok");
        }

        void UpdateHeroDescription()
        {
            heroName.text = hero.data.name;
            heroClassType.text = hero.Type;
            heroLevel.text = Utils.FormatNumber(hero.Level, ',');

            // Known class types map to localized keys; any other value, including null, shows the
            // invalid_class text.
            switch (hero.data.classtype)
            {
                case "rogue":
                    heroClassType.text = Game.instance.text.GetText("class_rogue");
                    break;
                case "fighter":
                    heroClassType.text = Game.instance.text.GetText("class_fighter");
                    break;
                case "magic":
                    heroClassType.text = Game.instance.text.GetText("class_magic");
                    break;
                default:
                    heroClassType.text = Game.instance.text.GetText("invalid_class");
                    break;
            }
            heroDescription.text = Game.instance.data.GetDialog(hero.Uid + "_description");
        }

        void UpdateHeroPowers()
        {
            heroPowersText.text = Game.instance.text.GetText("powers");
            heroPvpPowersText.text = Game.instance.text.GetText("pvp_power");
            // Both PowersInfo and pvpPowersInfo need at least three entries, or the indexer
            // throws.
            for (int i = 0; i < 3; i++)
            {
                UpdateTooltip(hero.PowersInfo[i].power, false);
                UpdateTooltip(hero.pvpPowersInfo[i].pvpPowerData, true);
            }
        }

        /// <summary>
        /// data must be a PvpPowerData when isPvpSkill is true and a PowerData otherwise; the as
        /// casts give null on a mismatch, and the next member access then throws.
        /// </summary>
        void UpdateTooltip(object data, bool isPvpSkill)
        {
            string uid;
            string description;
            float value;

            if (isPvpSkill)
            {
                PvpPowerData pvpPowerData = data as PvpPowerData;
                uid = pvpPowerData.uid;
                description = Game.instance.text.GetPvpPowerDescription(pvpPowerData);
                // Turns a multiplier into a percentage distance from 1: 1.25 gives 125 - 100 = 25,
                // 0.8 gives 100 - 80 = 20, and exactly 1 takes the second branch and gives 0.
                value = (pvpPowerData.value > 1) ? Mathf.RoundToInt(pvpPowerData.value * 100) - 100 : 100 - Mathf.RoundToInt(pvpPowerData.value * 100);
            }
            else
            {
                PowerData powerData = data as PowerData;
                uid = powerData.uid;
                description = string.Format("{0}\n{1}", Game.instance.text.GetPowerName(powerData), Game.instance.text.GetPowerDescription(powerData));
                // The regular modifier stays raw here and is scaled by 100 below only when its
                // description shows a percent sign.
                value = (float)powerData.modifierValue;
            }
            DetailHeroSkillTooltipControl tooltip = Clone<DetailHeroSkillTooltipControl>(powerPrefab);
            tooltip.SetParent(isPvpSkill ? pvpPowersContent : powersContent);
            // The localized description is a format string whose {0} takes the value. With a
            // percent sign, a power modifier 0.15 becomes 15, and a PvP value of 25 stays 25
            // because it is already a percentage. Without one, the unrounded value is printed.
            bool isPercentage = Utils.FastIndexOf(description, "%") >= 0;
            tooltip.tooltipDescription = string.Format(description, !isPercentage ? value.ToString() : Mathf.Abs(Mathf.RoundToInt(value * (isPvpSkill ? 1 : 100))).ToString());

            // A uid ending in a digit loads the icon of its first variant, so "slash3" loads
            // "slash1"; other uids load as they are. An empty uid throws in Substring.
            string idString = uid.Substring(uid.Length-1);
            int id = 0;
            bool hasVariations = int.TryParse(idString, out id);
            tooltip.image.LoadAsync( hasVariations ? uid.Substring(0, uid.Length-1) + "1" : uid);
        }

        void UpdateHeroProficiencies()
        {
            proficiencyText.text = Game.instance.text.GetText("proficiency_title");
            // Each grade in Customer.PROFICIENCIES adds one icon per item type. S, A, B and C are
            // tinted with their colors, and any other grade keeps the prefab's color.
            foreach(string score in Customer.PROFICIENCIES)
            {
                List<string> prof = hero.GetWeaponsProficiencies(score).ToList();
                foreach(string itemtype in prof)
                {
                    DetailHeroItemTypeControl proficiency = Clone<DetailHeroItemTypeControl>(proficiencyPrefab);
                    proficiency.SetParent(proficienciesContent);
                    switch(score)
                    {
                        case "S":
                            proficiency.image.SetColor(profiencySColor);
                            break;
                        case "A":
                            proficiency.image.SetColor(profiencyAColor);
                            break;
                        case "B":
                            proficiency.image.SetColor(profiencyBColor);
                            break;
                        case "C":
                            proficiency.image.SetColor(profiencyCColor);
                            break;
                    }
                    proficiency.image.LoadAsync("itemtype_" + itemtype);
                }
            }
        }

        void UpdateHero()
        {
            // The asset is requested at most once per control, so later UpdateUI calls keep the
            // first load; a failed load is not retried.
            if (_hd == null)
            {
                _hd = new LoadingReference();
                _hd.OnAsyncResult += OnSplineLoadingResult;
                _hd.LoadAsync(hero.dialogAssetName, typeof(GameObject));
            }
        }

        void OnSplineLoadingResult(LoadResult result)
        {
            // The handler is detached on the first result, success or not.
            _hd.OnAsyncResult -= OnSplineLoadingResult;
            if (result == LoadResult.Success)
            {
                // The local variable hides the hero property; SetParent with false keeps the
                // prefab's local layout relative to hdRoot.
                GameObject hero = UnityEngine.Object.Instantiate(_hd.GetAsset<GameObject>());
                if (hero != null)
                    hero.transform.SetParent(hdRoot.transform, false);
            }
        }

        void OnRecruit()
        {
            // The recruit command is sent and the panel closes at once, without waiting for a
            // server reply.
            Game.instance.ServerSend("command", "RecruitHero", "hero", hero.Uid);
            OnExit();
        }
    
        void OnExit()
        {
            // StopAll halts other clips before the out clip; in Dialog mode the object is
            // destroyed within this same call.
            descriptionAnimation.Play(descriptionOut.name, PlayMode.StopAll);

            if (mode == Mode.Dialog)
            {
                Utils.Fire(onClosing);
                Destroy(gameObject);
            }
            else
            {
                WindowManager.instance.RemoveCurrentFullScreenWindow();
            }
        }
    }
}

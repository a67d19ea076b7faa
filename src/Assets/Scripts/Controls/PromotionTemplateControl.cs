/*
 * Fills a promotion template prefab from the Promotion held by the PromotionTemplateData on the
 * same GameObject. The images, texts and actions arrays line up by index with the promotion's
 * images, texts and actions. UpdateUI runs when the data component's onChange fires, which is
 * subscribed in Awake. Textures come from the promotion's cache or are downloaded and stored back
 * into it. Buttons either open a URL or switch to a game state or view named by the action's data.
 */
using System;
using System.Linq;
using UnityEngine.UI;
using UnityEngine;
using TMPro;
using Bellanor;

namespace Bellanor
{
    public class PromotionTemplateControl : Control
    {
        public RawImage[] images;
        public TextMeshProUGUI[] texts;
        public Button[] actions;

        private PromotionTemplateData _pTemplateData;

        protected Promotion promotion
        {
            get { return _pTemplateData != null ? _pTemplateData.promotion : null; }
        }

        protected override void Awake()
        {
            base.Awake();

            // A PromotionTemplateData is required on the same GameObject; Awake dereferences it
            // directly.
            _pTemplateData = GetComponent<PromotionTemplateData>();
            _pTemplateData.onChange += OnPromotionChange;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            _pTemplateData.onChange -= OnPromotionChange;
        }

        void OnPromotionChange()
        {
            UpdateUI();
        }

        /// <summary>
        /// Does nothing while no promotion is assigned.
        /// </summary>
        protected virtual void UpdateUI()
        {
            if (promotion != null)
            {
                for (int i = 0; i < images.Length; i++)
                {
                    RawImage image = images[i];
                    // Each image slot uses the texture name at the same index in the promotion.
                    string textureName = promotion.images[i] as string;

                    // The cache lives on the Promotion object, so templates sharing that object
                    // reuse downloaded textures.
                    if (promotion.textures.ContainsKey(textureName))
                    {
                        image.texture = promotion.textures[textureName];
                    }
                    else
                    {
                        //setting white texture on image while wait for the loading
                        image.texture = null;

                        var assetLoader = new WebAssetLoader();
                        // The image and the cache are set only when the download reports no error;
                        // any exception in the callback is swallowed, so a failed load leaves the
                        // image without a texture.
                        assetLoader.Load(textureName, (www) => 
                        { 
                            try
                            {
                                if (string.IsNullOrEmpty(www.error))
                                {
                                    image.texture = www.texture;
                                    promotion.textures[textureName] = www.texture;
                                }
                            }
                            catch
                            {
                            }
                        });
                    }
                }

                for (int i = 0; i < texts.Length; i++)
                {
                    texts[i].text = promotion.getText(i);
                }

                for (int i = 0; i < actions.Length; i++)
                {
                    // Copied into a local first so that each button's lambda captures its own
                    // action.
                    PromotionAction action = promotion.actions[i];
                    actions[i].onClick.AddListener(() => { ExecuteAction(action); });
                }
            }
        }

        protected void ExecuteAction(PromotionAction action)
        {
            // Ids other than OpenWebpage and OpenMenu do nothing.
            switch ((PromotionAction.Action)action.id)
            {
                case PromotionAction.Action.OpenWebpage:
                    OpenUrl(action.data);
                    break;
                case PromotionAction.Action.OpenMenu:
                    OpenMenu(action.data);
                    break;
            }
        }

        protected void OpenUrl(string url)
        {
            Application.OpenURL(url);
        }

        private void OpenMenu(string data)
        {
            // The data string must name a class in the Bellanor namespace; for example,
            // "ViewChest" resolves Bellanor.ViewChest. If no such type exists, nothing happens,
            // even for the state cases.
            var type = Type.GetType("Bellanor." + data);
            if (type != null)
            {
                switch (data)
                {
                    case "ViewChest":
                        // These four names switch the game state machine instead of creating a
                        // view.
                        Game.instance.gameMachine.TransitionTo<StateChest>();
                        break;

                    case "ViewCity":
                        Game.instance.gameMachine.TransitionTo<StateCity>();
                        break;

                    case "ViewRoulette":
                        Game.instance.gameMachine.TransitionTo<StateRoulette>();
                        break;

                    case "ViewTavern":
                        Game.instance.gameMachine.TransitionTo<StateTavern>();
                        break;

                    case "ViewBulk":
                        // The bulk view opens only when some quest is "done", or when a bulk
                        // exists whose local completion time is still in the future and whose
                        // state is not None.
                        if (Game.instance.user.Quests.Where(x => x.State == "done").Count() > 0 ||
                            (Game.instance.user.Bulk != null && Game.instance.user.Bulk.localCompleteAt > DateTime.Now && Game.instance.user.Bulk.currentState != Bulk.State.None))
                        {
                            var view = Game.instance.views.ViewCreate(type);
                            view.ViewShow();
                        }
                        break;

                    case "ViewAchievements":
                    case "ViewAvatar":
                    case "ViewBlueprints":
                    case "ViewChat":
                    case "ViewGemPackages":
                    case "ViewHeroes":
                    case "ViewInventory":
                    case "ViewTrade":
                    case "ViewWorkers":
                        {
                            // Creates the view from the resolved type; any other resolvable name
                            // falls to default and is ignored.
                            var view = Game.instance.views.ViewCreate(type);
                            view.ViewShow();
                        }
                        break;

                    default:
                        break;
                }
            }
        }
    }
}

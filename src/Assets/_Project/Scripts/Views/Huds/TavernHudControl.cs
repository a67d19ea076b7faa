/*
 * Tavern HUD with a back-to-shop button, a city button and their notification dots. Start also
 * clones the quest slots and special items panels. The city button's container is shown only when
 * UnlockedCityFromInn is true, and the shop button's interactable state follows CanGoOutOfInn
 * through tutorial flag changes. On enable the shop dot reflects whether any slot is Done, and any
 * later slot change turns it on.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    public class TavernHudControl : Control
    {
        public ButtonController shop;
        public ButtonController city;
        public Image shopNotification;
        public Image cityNotification;
        public QuestSlotsControl questSlotsPrefab;
        QuestSlotsControl questSlotsControl;
        public SpecialItemsQuantityControl specialItemsQuantityPrefab;
        SpecialItemsQuantityControl specialItemsQuantityControl;
        protected override void Start()
        {
            base.Start();
            questSlotsControl = Clone(questSlotsPrefab);
            questSlotsControl.SetParent(this);
            shop.onClick.AddListener(OnShop);
            Game.instance.user.Slots.onChildChange += OnSlotsChanges;
            Game.instance.user.invitations.onChange += OnInvitationsChange;
            Game.instance.user.Tutorials.Flag1.onChange += OnTutorialChange;
            city.onClick.AddListener(OnCity);

            specialItemsQuantityControl = Clone(specialItemsQuantityPrefab);
            specialItemsQuantityControl.SetParent(this);

            // Hides the whole parent container, not only the button. This is set once here and is
            // not refreshed later.
            city.transform.parent.gameObject.SetActive(Game.instance.user.UnlockedCityFromInn());
            shop.interactable = Game.instance.user.CanGoOutOfInn();
            shop.text = Game.instance.text.GetText("back");
            city.text = Game.instance.text.GetText("city");
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // Guards against the game or user being absent, for example during teardown.
            if (this != null && Game.instance != null && Game.instance.user != null){
                shopNotification.gameObject.SetActive((Game.instance.user.Slots.Where(x => x.Done).Count() > 0));
                UpdateCityNotification();
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            Destroy(questSlotsControl);
            Destroy(specialItemsQuantityControl);
            shop.onClick.RemoveListener(OnShop);
            // Clears every listener on the city button, not only OnCity.
            city.onClick.RemoveAllListeners();
            if(Game.instance.user != null){
                Game.instance.user.Slots.onChildChange -= OnSlotsChanges;
                Game.instance.user.invitations.onChange -= OnInvitationsChange;
                Game.instance.user.Tutorials.Flag1.onChange -= OnTutorialChange;
            }
        }

        void OnTutorialChange(object sender, CallbackArg e)
        {
            shop.interactable = Game.instance.user.CanGoOutOfInn();
        }

        void OnSlotsChanges(object sender, CallbackArg e)
        {
            // Lit on any slot change without checking Done. It is recomputed only on the next
            // OnEnable.
            shopNotification.gameObject.SetActive(true);
        }

        void OnShop()
        {
            if (Game.instance.views.IsIdle())
            {
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_GoShop);
                Game.instance.gameMachine.TransitionTo<StateWorkshop>();
            }
        }

        void OnCity()
        {
            // Unlike the shop HUD, there is no CanGoInCity check here. Only the idle check and the
            // container's visibility gate the transition.
            if (Game.instance.views.IsIdle())
            {
                Game.instance.soundManager.PlaySound(eSoundId.eSFX_GoCity);
                Game.instance.gameMachine.TransitionTo<StateCity>();
            }
        }

        void OnInvitationsChange(object sender, CallbackArg e)
        {
            UpdateCityNotification();
        }
        void UpdateCityNotification()
        {
            cityNotification.gameObject.SetActive((Game.instance.user.invitations.Count > 0));
        }
    }
}

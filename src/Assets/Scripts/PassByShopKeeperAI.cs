/*
 * Drives a passing shopkeeper on the shop floor. A click opens a ViewDetail flagged as a pass-by
 * shopkeeper for the assigned cityMember. After the AI assets load, it caches the
 * ShopkeeperPartsContainer from the front and back animations and gives each the member's
 * shopkeeper. Later color changes are forwarded to whichever containers exist.
 */
using UnityEngine;

namespace Bellanor
{
    //Passby shopkeeper
    public class PassByShopKeeperAI : BaseAI
    {
        public CityMember cityMember;
        private ShopkeeperPartsContainer _frontPartsContainer;
        private ShopkeeperPartsContainer _backPartsContainer;

        void Awake()
        {
            _hasXpControl = false;
            _resetAnim = false;
        }

        protected override void OnStart ()
        {
        }

        protected override eFloorId GetDefaultFloor()
        {
            return eFloorId.eShop;
        }

        protected override void OnInputMouseUpAsButton ()
        {
            if (!CanClick())
                return;

            // cityMember must be assigned before any click, and PostAiAssetsLoaded also
            // dereferences it.
            Debug.Assert (cityMember != null);
            ViewDetail shopDetail = Game.instance.views.ViewCreate<ViewDetail> ();
            shopDetail.isPassByShopkeeper = true;
            shopDetail.shopkeeper = cityMember;
            shopDetail.ViewShow();
        }

        protected override void OnColorChange(Color c)
        {
            // Both containers stay null until PostAiAssetsLoaded runs, so color changes before
            // then are skipped.
            if (this._frontPartsContainer != null)
            {
                this._frontPartsContainer.SetColor(c);
            }
            if (this._backPartsContainer != null)
            {
                this._backPartsContainer.SetColor(c);
            }
        }

        protected override void PostAiAssetsLoaded()
        {
            this._frontPartsContainer = this._frontAnimation.GetComponent<ShopkeeperPartsContainer>();
            this._backPartsContainer = this._backAnimation.GetComponent<ShopkeeperPartsContainer>();
            this._frontPartsContainer.shopKeeper = this.cityMember.shopkeeper;
            this._backPartsContainer.shopKeeper = this.cityMember.shopkeeper;
        }
    }

}

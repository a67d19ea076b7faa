/*
 * Shows the shopkeeper figure for whichever profile the parent DetailShopkeeperControl is showing.
 * Start shows the customize button only in User mode and draws the figure. The parent calls
 * UpdateUI again when it moves to another member, which removes the old figure from hdRoot and
 * spawns a new one for the member's or the player's shopkeeper. Customize closes the parent window
 * and opens the avatar view.
 */
using UnityEngine;
using UnityEngine.UI;
using Spine.Unity;

namespace Bellanor {
public class DetailShopkeeperCustomizationsControl : Control {
    public Transform hdRoot = null;
    public ButtonController customizeButton = null;
    public DetailShopkeeperControl skControl = null;

    private ShopkeeperPartsContainer _shopkeeperPartsFront;

    protected override void Start() {
        base.Start();
        customizeButton.onClick.AddListener(OnCustomize);
        customizeButton.text = Game.instance.text.GetText("customize", true);
        customizeButton.gameObject.SetActive(skControl.mode == DetailShopkeeperControl.Mode.User);

        UpdateUI();
    }

    protected override void OnDestroy() {
        base.OnDestroy();
        customizeButton.onClick.RemoveListener(OnCustomize);
    }

    public void UpdateUI() {
        if(skControl.mode == DetailShopkeeperControl.Mode.CityMember) {
            InitShopkeeper(skControl.cMember.currentShopkeeper);
        }else{
            InitShopkeeper(Game.instance.user.Shopkeeper);
        }
    }

    void OnCustomize() {
        skControl.OnExit();
        var viewAvatar = Game.instance.views.ViewCreate<ViewAvatar>();
        viewAvatar.ViewShow();
    }

   void InitShopkeeper(Shopkeeper shopkeeper) {
        // Children are cleared only after a first spawn, so the first call leaves whatever hdRoot
        // already holds.
        if(_shopkeeperPartsFront != null) {
            Utils.DestroyChildren(hdRoot);
        }

        _shopkeeperPartsFront = SpawnShopkeeper(shopkeeper, "_front");
    }

    ShopkeeperPartsContainer SpawnShopkeeper(Shopkeeper shopkeeper, string side) {
        // A null shopkeeper or any gender other than "m" gives the female prefab. For example, "m"
        // with "_front" loads "shop_keeper_male_front".
        var genderStr = (shopkeeper == null) ? "female" :
            ((string)shopkeeper.gender == "m") ? "male" : "female";

        var go = Game.instance.assets.CloneGameObject<SkeletonAnimation>("shop_keeper_" + genderStr + side);
        var skPartsContainer = go.GetComponent<ShopkeeperPartsContainer>();
        skPartsContainer.shopKeeper = shopkeeper;
        
        skPartsContainer.transform.SetParent(hdRoot.transform, false);
        // The negative x scale mirrors the figure horizontally at 34 times size. It is then placed
        // at z -150 and moved 5 more units back along its own z axis.
        skPartsContainer.transform.localScale = new Vector3(-34.0f, 34.0f, 1.0f);
        skPartsContainer.transform.localPosition = new Vector3(skPartsContainer.transform.localPosition.x, skPartsContainer.transform.localPosition.y, -150f);
        skPartsContainer.transform.Translate(0f, 0f, -5.0f);

        return skPartsContainer;
   }
}
}

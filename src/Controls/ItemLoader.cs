/*
 * Spawns one item display from the serialized item uid when the game is running, copying quality
 * and effects onto the cloned prefab before parenting it under this control.
 */
namespace Bellanor
{
    public class ItemLoader : Control
    {
        public enum Quality
        {
            None = 0,
            Good = 1,
            Great = 2,
            Flawless = 3,
            Epic = 4,
            Legendary = 5,
            Mythical = 6
        }

        public ItemControl itemPrefab;
        public string itemUid;
        public Quality quality;
        public bool hasEffects;

        protected override void Start()
        {
            base.Start();

            // Without a game instance or with an empty uid, nothing is spawned.
            if (Game.instance != null && !string.IsNullOrEmpty(this.itemUid))
            {
                ItemControl item = Clone<ItemControl>(this.itemPrefab, true);
                item.hasEffects = this.hasEffects;
                // The enum is passed as its number; for example, Epic becomes 4.
                item.quality = (int) this.quality;
                item.data = Game.instance.data.FindItem(this.itemUid);
                item.SetParent(this);
            }
        }
    }
}

/*
 * Shop upgrade aimed at the level after the user's current shop level, priced from that level's
 * data; Execute clears the shop customizations, then sends the UpgradeShop command with gems
 * disabled.
 */
namespace Bellanor
{
	public class UpgradeShop : UpgradeShopBase
	{
		public UpgradeShop() : base("shop", (long)Game.instance.user.ShopLevel + 1L)
		{
			ShopLevelData shopLevelData = Game.instance.data.GetShopLevelData((long)Game.instance.user.ShopLevel + 1L);
			base.cost = shopLevelData.cost;
		}

		public override void Execute()
		{
			Game.instance.user.ShopCustomizations.Reset();
			base._command.Send(new object[]
			{
				"command",
				"UpgradeShop",
				"useGems",
				false,
				"gemsPrediction",
				0
			});
		}
	}
}

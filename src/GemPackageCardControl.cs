using TMPro;

namespace Bellanor
{
	/// <summary>
	/// A card of the gem shop's list (GemPackageCardsControl): a gem package or a starter package, its name and price;
	/// pressed, it is selected and the list tells GemPackagesControl.OnObjectSelected.
	/// </summary>
	public class GemPackageCardControl : SelectableObjectControl
	{
		public TextMeshProUGUI packageName;
		public TextMeshProUGUI price;
		public ButtonController selectionButton;

		protected override void Initialize()
		{
			base.Initialize();
			selectionButton.onClick.AddListener(OnSelection);
		}

		protected override void Shutdown()
		{
			selectionButton.onClick.RemoveListener(OnSelection);
			base.Shutdown();
		}

		protected override void OnUpdateUI()
		{
			var gemPackage = data as GemPackageData;
			var starterPackage = data as StarterPackageData;
			string uid = gemPackage != null ? gemPackage.uid : starterPackage != null ? starterPackage.uid : null;
			if (uid == null)
			{
				return;
			}

			gameObject.name = uid + "Card";
			packageName.text = gemPackage != null ? Game.instance.text.GetGemPackagesNameText(gemPackage) : starterPackage.name;
			price.text = Game.instance.paymentsManager.GetFormattedPrice(uid, string.Format("${0}<size=-10>USD", gemPackage != null ? gemPackage.usd : starterPackage.usd));
		}

		private void OnSelection()
		{
			selected = true;
		}
	}
}

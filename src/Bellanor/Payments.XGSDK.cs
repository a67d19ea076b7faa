/*
 * Runs client payments through the XGSDK platform. The constructor subscribes XiguaPaymentCallback
 * to the SDK payment callback, which shows any failure message and ends the transaction.
 * Initialize must run once: it wires onCancel, onError and onConsume so that each clears
 * isInTransaction, then enables the system. Consume tracks the USD price and fires onConsume.
 * Verify data arriving while the system is disabled waits in _verifyQueue until isEnabled is set
 * true.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

namespace Bellanor
{
	public class Payments
	{
		public Action<string> onConsume;
		public Action onCancel;
		public Action<int, string> onError;

		/// <summary>
		/// Holds Verify data received while disabled, in arrival order.
		/// </summary>
		private List<object> _verifyQueue;

		private bool _isInTransaction = false;
		public bool isInTransaction
		{
			get { return _isInTransaction; }
			set { _isInTransaction = value; }
		}

		private bool _isEnabled = false;
		public bool isEnabled
		{
			get { return _isEnabled; }
			set
			{
				// The flag is set before the replay, so Verify does not re-add items to the list
				// being iterated; the list is cleared afterwards.
				_isEnabled = value;
				if (_isEnabled)
				{
					Logger.Log(LogCategory.Payment, "Enabling payments system: queue={0}", _verifyQueue.Count);
					foreach (var data in _verifyQueue)
					{
						Verify(data);
					}

					_verifyQueue.Clear();
				}
				else
				{
					Logger.Log(LogCategory.Payment, "Disabling payments system");
				}
			}
		}

		private bool _isInitialized = false;

		public Payments()
		{
			_verifyQueue = new List<object>();

			(XGSDKCallback.getInstance() as XGSDKCallbackImpl).PaymentCallback += XiguaPaymentCallback;
		}

		public void Initialize()
		{
			// Repeated calls return early, so the three handlers are added only once.
			if (_isInitialized)
			{
				return;
			}

			_isInitialized = true;

			Logger.Log(LogCategory.Payment, "Initializing payments system");

			onCancel += () => { _isInTransaction = false; };
			onError += (x, y) => { _isInTransaction = false; };
			onConsume += (s) => { _isInTransaction = false; };

			isEnabled = true;
		}

		/// <summary>
		/// Shows a fixed text popup with an empty title; no purchase request is made here.
		/// </summary>
		public void Purchase(string id)
		{
			string content = "锦鲤活动火热进行。快来参与吧！";
        	PopupUtils.OkPopupShow(string.Empty, content);
		}

		/// <summary>
		/// When enabled, tracks the checkout with its USD price and sends the SDK pay request;
		/// otherwise it only logs.
		/// </summary>
		private void PlatformPurchase(string id)
		{
			if (isEnabled)
			{
				AppsFlyerWrapper.TrackCheckout(id, Payments.GetUsdCostString(id));
				XiguaPurchase(id);
			}
			else
			{
				Logger.Log(LogCategory.Payment, "Purchase: *FAILED* {0} (purchase attempt while disabled)", id);
			}
		}

		public void Consume(string id, string transaction_id = "")
		{
			if (isEnabled)
			{
				Logger.Log(LogCategory.Payment, "Consume: id={0} transaction_id={1}", id, transaction_id);

				AppsFlyerWrapper.TrackPurchase(id, Payments.GetUsdCostString(id));

				// onConsume includes the handler from Initialize that clears isInTransaction.
				Utils.Fire<string>(onConsume, id);
			}
			else
			{
				Logger.Log(LogCategory.Payment, "Consume: *FAILED* id={0} transaction_id={1} (consume attempt while disabled)", id, transaction_id);
			}
		}

		public string GetFormattedPrice(string id, string defaultPrice)
		{
			if (isEnabled)
			{
			}

			return defaultPrice;
		}

		public void XiguaPaymentCallback(XiguaPaymentArgs args){
			// A popup appears only for a code other than "200" with a non-empty message; the
			// transaction flag is cleared in every case.
			if(args.code != "200" && args.msg != string.Empty){
				PopupUtils.OkPopupShow(string.Empty,args.msg);
				}
			_isInTransaction = false;
		}

		/// <summary>
		/// Starter packages are checked before gem packages, so an id present in both uses the
		/// starter price; unknown ids give "0".
		/// </summary>
		private static string GetUsdCostString(string id)
		{
			if(Game.instance.data.starterPackages.ContainsKey(id))
			{
				StarterPackageData spd = Game.instance.data.starterPackages[id];
				return spd.usd;
			}
			else if(Game.instance.data.gemPackages.ContainsKey(id))
			{
				GemPackageData gpd = Game.instance.data.gemPackages[id];
				return gpd.usd;
			}
			return "0";
		}

		private void Verify(object data)
		{
			if (isEnabled)
			{
			}
			else
			{
				_verifyQueue.Add(data);
			}
		}
		/// <summary>
		/// Builds a PayInfo in RMB from the role info and the package data. If the id is in neither
		/// table, the product fields keep their defaults. int.Parse throws if an rmb value is not a
		/// whole number.
		/// </summary>
		private void XiguaPurchase(string id)
        {
			XGSDKEntity.PayInfo info = new XGSDKEntity.PayInfo();
			XGSDKEntity.RoleInfo roleInfo = XiguaUtils.GetRoleInfo();
			info.Uid = roleInfo.Uid;
			info.RoleId = roleInfo.RoleId;
			info.RoleName = roleInfo.RoleName;
			info.RoleLevel = roleInfo.RoleLevel;
			info.ServerId = roleInfo.ServerId;
			info.ZoneId = roleInfo.ZoneId;
			info.CurrencyName = "RMB";
			if(Game.instance.data.starterPackages.ContainsKey(id))
			{
				StarterPackageData spd = Game.instance.data.starterPackages[id];
				info.ProductId = spd.uid;
				info.ProductName = spd.name;
				info.ProductDesc = spd.descriptionChina;
				info.ProductUnit = spd.productUnit;
				info.ProductQuantity = 1;
				info.TotalAmount = int.Parse(spd.rmb);
				info.PayAmount = int.Parse(spd.rmb);
			}
			else if(Game.instance.data.gemPackages.ContainsKey(id))
			{
				GemPackageData gpd = Game.instance.data.gemPackages[id];
				info.ProductId = gpd.uid;
				info.ProductName = Game.instance.text.GetGemPackagesNameText(gpd);
				info.ProductDesc = gpd.descriptionChina;
				info.ProductUnit = gpd.productUnit;
				info.ProductQuantity = 1;
				info.TotalAmount = int.Parse(gpd.rmb);
				info.PayAmount = int.Parse(gpd.rmb);
			} 
			XGSDK2.instance.pay(info);
        }

	}
}

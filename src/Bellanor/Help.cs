/*
 * Connects the game to the Helpshift support SDK. Start fetches and installs the SDK instance and
 * publishes this component as the static instance. Every call that uses _support therefore needs
 * Start to have run first. The FAQ and conversation screens first pass the current user's Id as
 * identifier when one exists. updateMetaData sends level, gems and player name. A HelpControl
 * dialog is shown at most once at a time and is tracked through its close callback. The remaining
 * string-argument methods only write to the log.
 */
using UnityEngine;
using System.Collections.Generic;
using Helpshift;
using System;
using Bellanor;
using Debug = UnityEngine.Debug;

public class Help : MonoBehaviour {
    public static Help instance { get; private set;}
	private HelpshiftSdk _support;

	public HelpControl HelpControlPrefabs;
	private HelpControl _HelpControlDialog;

	public void ShowHelpControlDialog()
	{
		// The dialog reference is cleared by OnCloseHelpControlDialog, which is passed as the
		// close callback. Until that runs, repeated calls do not open a second dialog.
		if(_HelpControlDialog == null)
		{
			_HelpControlDialog = HelpControl.ShowDialog(HelpControlPrefabs, OnCloseHelpControlDialog);
		}
	}

	public void CloseHelpControlDialog()
	{
		if(_HelpControlDialog != null)
		{
			_HelpControlDialog.CloseDialog();
		}
	}

	private void OnCloseHelpControlDialog(HelpControl helpControl)
	{
		_HelpControlDialog = null;
	}

	/// <summary>
	/// The string parameter is not read. Any exception raised while building or sending the
	/// metadata is swallowed, so a failure leaves the SDK without an update and reports nothing.
	/// </summary>
	public void updateMetaData(string nothing){
		try {    
			Debug.Log("Update metadata ************************************************************");
    	    var meta = new Dictionary<string, object>();
    	    // Without a logged-in user, an empty dictionary is still sent.
    	    if(Game.instance.user != null)
    	    {
    	    	meta.Add("user-level", Game.instance.user.Level.value.ToString());
				meta.Add("user-gems", Game.instance.user.Gems.value.ToString());
				if(!string.IsNullOrEmpty(Game.instance.user.PlayerName))
				{
					meta.Add("PlayerName", Game.instance.user.PlayerName.value.ToString());
				}
    	    }
    	    _support.updateMetaData(meta);
		} catch(Exception) {
			
		}
	}

	public void helpshiftSessionBegan(string message){
		Debug.Log("Session Began ************************************************************");
	}
	
	public void helpshiftSessionEnded(string message){
		Debug.Log("Session ended ************************************************************");
	}

	public void alertToRateAppAction(string result){
		Debug.Log("User action on alert :" + result);
	}

	public void didReceiveNotificationCount(string count){
		Debug.Log("Notification async count : " + count);
	}

	public void didReceiveInAppNotificationCount(string count){
		Debug.Log("In-app Notification count : " + count);
	}	
	
	public void newConversationStarted(string message) {
	}
	
	public void userRepliedToConversation(string newMessage) {
	}
	
	public void userCompletedCustomerSatisfactionSurvey(string json) {	
		var jsonObj = HSMiniJSON.Json.Deserialize(json) as Dictionary<string, object>;
		Debug.Log("Customer satisfaction information : " + jsonObj);
	}

	void Start(){
		// The SDK must be installed before anything else calls _support. The static instance is
		// set only after that.
		_support = HelpshiftSdk.getInstance();
		_support.install();
        instance =  this;
	}

	public void onShowFAQsClick(string currentLanguage)
	{
		// The identifier is set only when the game, user and Id all exist. Otherwise the screen
		// opens without one.
		if(Game.instance != null && Game.instance.user != null && Game.instance.user.Id != null)
		{
			_support.setUserIdentifier(Game.instance.user.Id);
		}
		_support.showFAQs();
	}
	
	public void onShowConversationClick() {
		if(Game.instance != null && Game.instance.user != null && Game.instance.user.Id != null)
		{
			_support.setUserIdentifier(Game.instance.user.Id);
		}
		_support.showConversation();
	}

	public void onShowReviewReminderClick() {
		// A fixed store URL for the rating alert is hard-coded here.
		_support.showAlertToRateAppWithURL("market://details?id=com.bellanor.shopheroes");
	}
}

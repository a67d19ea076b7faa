/*
 * Developer options screen. Initialize fills the server, data server, user and language fields
 * from the game cookie and shows a placeholder instead of the password. It also builds one toggle
 * per template setting and shows a button for the current preferred auth unless that auth is
 * "dev". Both exit buttons copy the edited values into Game.instance and the cookie before
 * destroying the control. Shutdown removes the button listeners and fires onClose.
 */
using UnityEngine;
using System;
using UnityEngine.UI;


namespace Bellanor
{
	public class ControlDevOptions : Control
	{
		/// <summary>
		/// The password field starts with this placeholder. OnDevButton stores a new hash only when
		/// the text differs, so leaving it unchanged keeps the saved password.
		/// </summary>
		public const string			defaultPasswordString = "_!_!_!_!_!_!_";
		
		[Serializable]
		public struct TemplateSetting
		{
			public string	name;
			public string	ip;
			public string	data;
			/// <summary>
			/// Filled in during Initialize with the toggle built for this entry.
			/// </summary>
			[HideInInspector]
			public Toggle	toggle;
		}
		
		public  InputField			textServer;
		
		public InputField			textDataServer;
		
		public RectTransform		loginPanel;
		
		public  InputField			textUser;
			
		public  InputField			textPassword;
		
		public InputField			textLanguage;
		
		public Button				buttonDev;
		
		public Button				buttonPreferedAuth;
		public Text					buttonPreferedAuthText;
		
		public Button				buttonClearCookies;
		
		public Toggle				clearBundlesCache;
		
		public RectTransform		devPanel;
		
		public RectTransform		panelTemplateContent;
		public Toggle				toggleTemplateDefault;
		public TemplateSetting[]	templateSettings;
		
		public Action<ControlDevOptions>	onClose;

		protected override void Initialize()
		{
			textServer.text					= Game.instance.gameCookie.GetString("ccserver", "wss://game-server-cn.example");
			textDataServer.text				= Game.instance.gameCookie.GetString("ccdataserver", Game.DATA_DEFAULT_SERVER);
			textUser.text					= Game.instance.gameCookie.GetString("loginTypeDevUser");
			textPassword.text				= defaultPasswordString;
			
			textLanguage.text				= Game.instance.gameCookie.GetString("devOnlyDefaultLanguage", "en");
			
			if(Bootstrap.instance.buildSettings.forceEmbedFat)
			{
				textDataServer.gameObject.SetActive(false);
			}
			
			if(templateSettings.Length>0)
			{
				for(int i=0;i<this.templateSettings.Length;i++)
				{
					Toggle toggle;
					
					// The first entry reuses the existing default toggle and has its addresses
					// replaced with the defaults. Because TemplateSetting is a struct, the edited
					// copy must be written back into the array.
					if(i==0)
					{
						TemplateSetting myTemplateSetting = new TemplateSetting();
						
						myTemplateSetting						= this.templateSettings[i];
						
						myTemplateSetting.ip					= "wss://game-server-cn.example";
						myTemplateSetting.data					= Game.DATA_DEFAULT_SERVER;
						
						this.templateSettings[i] = myTemplateSetting;
						toggle = toggleTemplateDefault;
					}
					else
					{
						// Later entries clone the default toggle and place the clone under the
						// template panel.
						GameObject o	= Instantiate(toggleTemplateDefault.gameObject) as GameObject;
						o.name			= this.templateSettings[i].name;
						
						SetParent(o.GetComponent<RectTransform>(),panelTemplateContent);
						
						toggle	= o.GetComponent<Toggle>();
					}
					
					this.templateSettings[i].toggle	= toggle;
					
					toggle.GetComponentInChildren<Text>().text	= this.templateSettings[i].name;
					// The toggle variable is declared inside the loop, so each listener captures
					// its own toggle.
					toggle.onValueChanged.AddListener((bool value)=>{OnTemplateChanged(toggle);});
				}
			}
			
			buttonDev.onClick.AddListener(OnDevButton);
			
			AuthInterface myAuthInterface = AuthManager.instance.GetPreferedAuth();
			// Any auth other than "dev" counts as a preferred auth worth offering.
			bool hasPreferedAuth = myAuthInterface.name != "dev";
			
			if(hasPreferedAuth)
			{
				buttonPreferedAuth.onClick.AddListener(OnPreferedButton);
				buttonPreferedAuthText.text = "Current\n" + myAuthInterface.name;
			}
			else
			{
				buttonPreferedAuth.gameObject.SetActive( false );
			}
			
			buttonClearCookies.onClick.AddListener(delegate { OnClearCookies(); } );
		}
		
		protected override void Shutdown()
		{
			buttonDev.onClick.RemoveListener(OnDevButton);
			buttonPreferedAuth.onClick.RemoveListener(OnPreferedButton);
			
			Utils.Fire(onClose, this);
		}

		void OnClearCookies()
		{
			// Erases every PlayerPrefs entry and then quits the application.
			PlayerPrefs.DeleteAll();
			Application.Quit();
		}
		
		/// <summary>
		/// Turning a toggle on switches every other template toggle off and copies its addresses
		/// into the fields. Turning one off does nothing.
		/// </summary>
		void OnTemplateChanged(Toggle toggle)
		{
			if(toggle.isOn)
			{
				for(int i=0;i<this.templateSettings.Length;i++)
				{
					if(templateSettings[i].toggle == toggle)
					{
						textServer.text			= templateSettings[i].ip;
						textDataServer.text		= templateSettings[i].data;
					}
					else
					{
						templateSettings[i].toggle.isOn	= false;
					}
				}
			}
		}
		
		void OnExit()
		{
			Control.Destroy(this);
		}
		
		void OnPreferedButton()
		{
			UpdateStartUpInfo();
			
			OnExit();
		}
		
		void OnDevButton()
		{
			UpdateStartUpInfo();
			
			AuthManager.instance.SetPreferedAuth("dev");
			Game.instance.gameCookie.SetString("loginTypeDevUser", textUser.text);
			if (textPassword.text != defaultPasswordString)
			{
				// Only the MD5 hash of the typed password is stored.
				Game.instance.gameCookie.SetString("loginTypeDevPassword", Md5.Hash(textPassword.text).ToString());
			}
			
			Game.instance.gameCookie.Flush();
			
			OnExit();
		}
		
		void UpdateStartUpInfo()
		{
			// Edited values are applied only while the dev panel is active in the hierarchy;
			// otherwise Game.instance and the cookie stay unchanged.
			if (devPanel.gameObject.activeInHierarchy)
			{
				Game.instance.clearBundlesCache			= clearBundlesCache.isOn;
				
				Game.instance.gameCookie.SetString("devOnlyDefaultLanguage", textLanguage.text);
				Game.instance.defaultLanguage			= textLanguage.text;
				
				Game.instance.serverAddress				= textServer.text;
	
				
				// Choosing the default address deletes the cookie key instead of saving it, so
				// Initialize falls back to the default next time.
				if(Game.instance.serverAddress=="wss://game-server-cn.example")
				{
					Game.instance.gameCookie.DeleteKey("ccserver");
				}
				else
				{
					Game.instance.gameCookie.SetString("ccserver",Game.instance.serverAddress);
				}
				
				Game.instance.dataServerAddress			= textDataServer.text;
				
				if(Game.instance.dataServerAddress==Game.DATA_DEFAULT_SERVER)
				{
					Game.instance.gameCookie.DeleteKey("ccdataserver");
				}
				else
				{
					Game.instance.gameCookie.SetString("ccdataserver",Game.instance.dataServerAddress);
				}
				
				Game.instance.gameCookie.Flush();
			}
		}
	}
}

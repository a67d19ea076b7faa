/*
 * Keeps process-wide attribution state, namely the user type, campaign and media source, parsed
 * from a JSON string, and tells the server about it once the type is known for a user who has not
 * yet been assigned one. UpdateFrom is the entry point: it fills the static properties and then
 * calls InitializeUserIfRequired, which reads those same properties to build the InitializeUA
 * command.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Bellanor {
	public class UA {
        public enum UserType {
            Invalid,
            NonOrganic,
            Organic
        };

        public static UserType uType { get; private set; }
        public static string campain { get; private set; }
        public static string mediaSource { get; private set; }

        public UA()
        {
        }

        public static void UpdateFrom(string data)
		{
			// Any exception from parsing, from a payload that is not a JSON object, or from the
			// server send below is caught and ignored, so values assigned before the failing step
			// are kept.
			try {
				Dictionary<string, object> attributes = MiniJSON.Json.Deserialize(data) as Dictionary<string, object>;

                if (attributes.ContainsKey("af_status"))
                {
                    // uType starts as Invalid, and any status other than these two strings, or a
                    // value that is not a string, leaves it unchanged.
                    switch (attributes["af_status"] as string)
                    {
                        case "Organic":
                            uType = UserType.Organic;
                            break;

                        case "Non-Organic":
                            uType = UserType.NonOrganic;
                            break;
                    }
                }

                if(attributes.ContainsKey("campain"))
                {
                    string appCampain = attributes["campain"] as string;
                    // An empty or missing campaign never overwrites an earlier one, and the same
                    // holds for media_source below.
                    if(!String.IsNullOrEmpty(appCampain))
                    {
                        campain = appCampain;
                    }
                }

                if (attributes.ContainsKey("media_source"))
                {
                    string appMediaSource = attributes["media_source"] as string;
                    if (!String.IsNullOrEmpty(appMediaSource))
                    {
                        mediaSource = appMediaSource;
                    }
                }

                InitializeUserIfRequired();
			} catch (Exception) {
			}
		}
        
        private static void InitializeUserIfRequired()
        {
            // Nothing is sent until the status has been set to Organic or NonOrganic.
            if(uType == UserType.Invalid)
            {
                return;
            }

            if(!Game.instance.user.IsUAAssigned)
            {
                // Sends "n" for NonOrganic and "o" for Organic, with a null campaign or media
                // source sent as an empty string; every call sends again for as long as
                // IsUAAssigned reads false.
                Game.instance.ServerSend(new object[] {
                    "command", "InitializeUA",
                    "status", uType == UserType.NonOrganic ? "n" : "o",
                    "campain", campain ?? string.Empty,
                    "mediaSource", mediaSource ?? string.Empty
                });
            }
        }
        
	}
}

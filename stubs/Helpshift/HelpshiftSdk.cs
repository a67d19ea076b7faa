// Stand-in for the Helpshift support SDK (Helpshift.HelpshiftSdk): no support service is reached;
// the calls keep what they are given and show nothing.
using System.Collections.Generic;

namespace Helpshift
{
    public class HelpshiftSdk
    {
        static HelpshiftSdk s_Instance;

        public bool installed { get; private set; }
        public string userIdentifier { get; private set; }
        public Dictionary<string, object> metaData { get; private set; }

        public static HelpshiftSdk getInstance()
        {
            if (s_Instance == null)
            {
                s_Instance = new HelpshiftSdk();
            }
            return s_Instance;
        }

        public void install()
        {
            installed = true;
        }

        public void setUserIdentifier(string identifier)
        {
            userIdentifier = identifier;
        }

        public void updateMetaData(Dictionary<string, object> metaData)
        {
            this.metaData = metaData;
        }

        /// <summary>
        /// Empty here; the Helpshift SDK opens its FAQ screen.
        /// </summary>
        public void showFAQs() { }

        public void showConversation() { }

        public void showAlertToRateAppWithURL(string url) { }
    }
}

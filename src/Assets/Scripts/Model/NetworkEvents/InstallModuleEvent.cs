/*
 * Applies a module installed by the server. Static counters build install ids of the form
 * module_N: nameClient from clientPredictions and nameServer from serverAcknowledges. Execute
 * advances the acknowledgement count and looks for a module with that install id. It updates the
 * module it finds, or else undoes the increment and adds a new one. It also refreshes any resource
 * sent with the event and sets the fusion tutorial flag for fusion modules.
 */
using System.Collections.Generic;
using System.Linq;

namespace Bellanor
{
	[NetworkEventMetaData]
	public class InstallModuleEvent : NetworkEvent
    {
        public static int serverAcknowledges = 0;
        public static int clientPredictions = 0;

        public static string nameClient { get { return string.Format("module_{0}", InstallModuleEvent.clientPredictions); } }
        private static string nameServer { get { return string.Format("module_{0}", InstallModuleEvent.serverAcknowledges); } }

        [NetworkEventAttribute(Alias="module")]
        public Dictionary<string,object> module;

        [NetworkEventAttribute(Alias="resource")]
        public Dictionary<string,object> resource;

        [NetworkEventAttribute(Alias="tryPlace")]
        public bool tryPlace;
		
        public InstallModuleEvent() : base()
		{
		}

        public override NetworkEventExecuteResult Execute()
        {
            if (resource != null)
            {
                // The resource payload must carry a uid naming a resource the user has.
                Game.instance.user.FindResourceByUid(resource["uid"] as string).UpdateFrom(resource);
            }

            // The count is raised before the lookup, so the first acknowledgement looks for
            // module_1. If no module has that id, the count is put back: 3 becomes 4 and returns
            // to 3.
            serverAcknowledges++;
            var installId = nameServer;
            var mod = Game.instance.user.Modules.SingleOrDefault(x => x.InstallId == installId);
            var isNew = false;
            
            if (mod == null)
            {
                serverAcknowledges--;
                mod = new Module();
                isNew = true;
            }

            mod.UpdateFrom(this.module);
            mod.tryPlace = tryPlace;
            // Both found and new modules are marked as no longer waiting for the server.
            mod.isWaitingForServerInstall = false;
            
            if (isNew)
            {
                Game.instance.user.Modules.Add(mod);
            }

            if(mod.Family == "fusion")
                Game.instance.user.startExplainFusionTuto = true;
            
            return base.Execute();
		}
	}
}

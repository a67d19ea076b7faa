/*
 * Describes an interactive NPC with built-in default values, spawn settings, a default behaviour
 * and a list of dialog keys. `GetRandomDialogKey` walks that list in order.
 */
using System.Collections.Generic;
using Bellanor.NPC;

namespace Bellanor
{
    public class InteractiveNPC : NetworkObject
    {
        public enum ESpawnTrigger
        {
            Timer
        }
        
        public enum EOnTalkedToAction
        {
            Stay, 
            LeaveScene
        }

        public bool InScene { get; set; }
        public string Uid = "yue";
        public string MiniAsset = "yue";
        public string HdAsset = "yue_dialog";
        public string Level = "55";
        public string Name = "yue_name";
        public string Class = "class_fighter";
        public List<string> Dialog = new List<string> { "yue_speech_intro1", "yue_speech_intro2", "yue_speech_intro3" };
        public string Background = "yue_description";
        
        /// <summary>
        /// Position of the next dialog key to return. It persists across calls and is not
        /// serialized.
        /// </summary>
        private int m_nextDialogIndex = 0;

        public EOnTalkedToAction OnTalkedToAction = EOnTalkedToAction.LeaveScene;

        public ESpawnTrigger SpawnTrigger;
        public float SpawnDelay = 30.0f;
        public float LastSpawnTime= -30.0f;
        public NPCBehaviour DefaultBehaviour = new NPCBehaviour();
        public int WanderingWaypointGroupIndex;

        /// <summary>
        /// Despite the name, the keys come back in order and wrap around: with three keys, calls
        /// return indexes 0, 1, 2, 0. An empty Dialog list makes the indexing throw.
        /// </summary>
        public string GetRandomDialogKey()
        {
            string dialogKey = Dialog[m_nextDialogIndex];
            m_nextDialogIndex++;

            if (m_nextDialogIndex >= Dialog.Count)
            {
                m_nextDialogIndex = 0;
            }

            return dialogKey;
        }
    }

}

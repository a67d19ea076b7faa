/*
 * Builds the building unlock tree once in Start from all improvement data, then lays it out as
 * cards in a panel. Improvements that share a family become one ImprovementNode; level-1 entries
 * with parents link their family to each parent's family, tagged with the parent's level, and hero
 * or worker lists are attached to the family node. Families without parents are roots.
 * CreateUIFromNodes walks each root depth first and places cards on a grid of 200 by 250 units,
 * with a running column counter shared across all roots so the subtrees sit side by side.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Bellanor
{
    /// <summary>
    /// An edge in the tree, holding the other family's node and the level of the parent improvement
    /// the link was taken from.
    /// </summary>
    struct ImprovementLink
    {
        public int level;
        public ImprovementNode node;
        public ImprovementLink(int ilevel, ImprovementNode targetNode)
        {
            level = ilevel;
            node = targetNode;
        }
    }

    class ImprovementNode
    {
        public string                    buildingUid;
        public string                    buildingName;
        /// <summary>
        /// Used as sets: the key is a hero or worker uid and the value is always 1.
        /// </summary>
        public Dictionary<string, int>   _heroes = new Dictionary<string, int>();
        public Dictionary<string, int>   _workers = new Dictionary<string, int>();

        private List<ImprovementLink>  _childs = new List<ImprovementLink>();
        private List<ImprovementLink>  _parents = new List<ImprovementLink>();

        public ImprovementNode(string uid, string name)
        {
            buildingUid = uid;
            buildingName = name;
        }
        public List<ImprovementLink> childs { get { return _childs; } }
        public List<ImprovementLink> parents { get { return _parents; } }

        public void AddChild(ImprovementLink child)
        {
            _childs.Add(child);
        }

        public void AddParent(ImprovementLink parent)
        {
            _parents.Add(parent);
        }
    }

    public class UnlockTreeControl : Control
    {
        public UnlockTreeBuilding buildingPrefab;
        public RectTransform unlockTreePanel;

        /// <summary>
        /// Keyed by improvement family; the same key becomes the node's buildingUid.
        /// </summary>
        private Dictionary<string, ImprovementNode> _improvementNodes = new Dictionary<string, ImprovementNode>();
        /// <summary>
        /// Families with at least one improvement, at any level, that the player's city already
        /// has.
        /// </summary>
        private Dictionary<string, bool> _unlockedBuildings = new Dictionary<string, bool>();

        protected override void Start()
        {
            base.Start();
            foreach (ImprovementData data in Game.instance.data.Improvements.Values)
            {
                if (Game.instance.user.City.improvements.ContainsImprovement(data.uid))
                {
                    _unlockedBuildings[data.family] = true;
                }

                // A family gets a node only if one of its improvements has a parent, a hero or a
                // worker; a family named only as a parent gets its node below.
                if (!string.IsNullOrEmpty(data.parent) || !string.IsNullOrEmpty(data.hero) || !string.IsNullOrEmpty(data.worker))
                {
                    if (!_improvementNodes.ContainsKey(data.family))
                        _improvementNodes[data.family] = new ImprovementNode(data.family, data.name);
                }

                // Only level-1 entries define tree edges, so higher levels of the same family add
                // no duplicate links.
                if (!string.IsNullOrEmpty(data.parent) && data.level == 1)
                {
                    string[] parents = data.parent.Split(',');
                    foreach (string parent in parents)
                    {
                        // Each comma-separated parent is an improvement uid, and the edge records
                        // that parent improvement's level.
                        ImprovementData parentData = Game.instance.data.Improvements[parent];
                        if (!_improvementNodes.ContainsKey(parentData.family))
                        {
                            _improvementNodes[parentData.family] = new ImprovementNode(parentData.family, parentData.name);
                        }

                        _improvementNodes[parentData.family].AddChild(new ImprovementLink(parentData.level, _improvementNodes[data.family]));
                        _improvementNodes[data.family].AddParent(new ImprovementLink(parentData.level, _improvementNodes[parentData.family]));
                    }
                }

                if(!string.IsNullOrEmpty(data.hero))
                {
                    string[] heroes = data.hero.Split(',');
                    foreach(string hero in heroes)
                    {
                        _improvementNodes[data.family]._heroes[hero] = 1;
                    }
                }

                if (!string.IsNullOrEmpty(data.worker))
                {
                    string[] workers = data.worker.Split(',');
                    foreach (string worker in workers)
                    {
                        _improvementNodes[data.family]._workers[worker] = 1;
                    }
                }


            }

            Debug.Assert(_improvementNodes.Values.Count > 0);
            List<ImprovementNode> rootNodes = new List<ImprovementNode>();
            foreach (ImprovementNode node in _improvementNodes.Values)
            {
                // Children are ordered by link level, so lower unlock levels are placed in earlier
                // columns.
                node.childs.Sort(delegate (ImprovementLink l, ImprovementLink r) {
                    return l.level.CompareTo(r.level);
                });
                // Families without parents start separate trees.
                if (node.parents.Count == 0)
                {
                    rootNodes.Add(node);
                }
            }

            int width = 0;
            foreach (ImprovementNode rootNode in rootNodes)
            {
                // Each root continues from the column where the previous tree ended.
                width = CreateUIFromNodes(rootNode, 0, width);
            }
        }


        /// <summary>
        /// Places the card for a node and then its subtree, and returns the next free column: a
        /// leaf takes one column, while a parent takes the columns its children used.
        /// </summary>
        int CreateUIFromNodes(ImprovementNode rootNode, int depth, int width)
        {
            UnlockTreeBuilding building = Instantiate(buildingPrefab);
            building.name = rootNode.buildingUid;
            building.image.sprite = Game.instance.assets.GetTexture("building_" + rootNode.buildingUid);
            building.buildingName.text = rootNode.buildingName;
            building.transform.SetParent(unlockTreePanel, false);
            if (!_unlockedBuildings.ContainsKey(rootNode.buildingUid))
            {
                building.Grayout();
            }

            // Shifts a parent toward the middle of its children: a root with two leaf children,
            // starting at column 0, gets an offset of (2 / 2 - 0.5) * 200 = 100 and sits at x =
            // 100, between children at 0 and 200.
            float arrowOffset = rootNode.childs.Count > 0 ? (rootNode.childs.Count / 2.0f - 0.5f) * 200.0f : 0;
            building.transform.localPosition += new Vector3(width * 200 + arrowOffset, depth * -250, 0);
            foreach(string uid in rootNode._workers.Keys)
            {
                Worker worker = Game.instance.user.FindWorkerByUid(uid);
                // Locked workers and locked heroes are drawn grayed out.
                building.AddUnlockWorker((string)worker.Uid, worker.data.name, !worker.isUnlocked);
            }

            foreach (string uid in rootNode._heroes.Keys)
            {
                Customer hero = Game.instance.user.FindCustomerByUid(uid);
                building.AddUnlockHero(hero.data.hdAsset, hero.data.name, hero.isLocked);
            }

            foreach (ImprovementLink childNodeLink in rootNode.childs)
            {
                width = CreateUIFromNodes(childNodeLink.node, depth + 1, width);
            }

            if(rootNode.childs.Count > 0)
            {
                if(rootNode.childs.Count == 1)
                {
                    // A single child labels the arrow with its link level, while several children
                    // get a plain arrow.
                    building.SetArrowEnbale(rootNode.childs[0].level);
                }
                else
                {
                    building.SetArrowEnbale();
                }
            }

            return rootNode.childs.Count > 0 ? width : width + 1;
        }
        
        public void OnClose()
        {
            Game.instance.views.GetView<ViewUnlockTree>().ViewClose();
        }

    }
}

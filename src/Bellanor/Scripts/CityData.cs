/*
 * Describes a city layout read from binary data: its size, building rectangles, and improvement
 * rectangles with a visibility flag. DeSerialize fills the two lists. Initialize must then run
 * before GetBuildingData or GetImprovementData, because it builds the name-keyed dictionaries
 * those lookups read. In debug builds Initialize also compares the layout with the game's
 * improvement families, logs mismatches in both directions and adds placeholder buildings for
 * families that have no layout entry.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Bellanor {

    public class BuildingCityData {
        public string name;

        public int x;
        public int y;
        public int w;
        public int h;


        public BuildingCityData() { }

        /// <summary>
        /// Builds a layout entry in code rather than from the reader; Initialize uses it for
        /// placeholder buildings.
        /// </summary>
        public static BuildingCityData CreateBuildingCityData(string name, int x, int y, int w, int h) {
            BuildingCityData building = new BuildingCityData();
            building.name = name;
            building.x = x;
            building.y = y;
            building.w = w;
            building.h = h;
            return building;
        }

        public void DeSerialize(BinaryReader reader) {
            name = reader.ReadString();
            // Coordinates and sizes are stored as signed 16-bit values.
            x = reader.ReadInt16();
            y = reader.ReadInt16();
            w = reader.ReadInt16();
            h = reader.ReadInt16();
        }
    }

    public class ImprovementCityData {
        public string name;
        public bool show;

        public int x;
        public int y;
        public int w;
        public int h;
        

        public ImprovementCityData() { }

        public void DeSerialize(BinaryReader reader) {
            name = reader.ReadString();
            // Any nonzero byte counts as shown.
            show = reader.ReadByte() == 0 ? false : true;
            x = reader.ReadInt16();
            y = reader.ReadInt16();
            w = reader.ReadInt16();
            h = reader.ReadInt16();
        }
    }

    public class CityData {
        /// <summary>
        /// Built by Initialize and null until it runs.
        /// </summary>
        private Dictionary<string, BuildingCityData> _buildingsMap;
        private Dictionary<string, ImprovementCityData> _improvementsMap;

        public string name;
        public int w;
        public int h;

        public List<BuildingCityData> buildings;
        public List<ImprovementCityData> improvements;


        public CityData() { }

        /// <summary>
        /// Returns null when no layout entry has that name.
        /// </summary>
        public BuildingCityData GetBuildingData(string family) {
            BuildingCityData data = null;
            _buildingsMap.TryGetValue (family, out data);
            return data;
        }

        public ImprovementCityData GetImprovementData(string name) {
            ImprovementCityData data = null;
            _improvementsMap.TryGetValue(name, out data);
            return data;
        }

        public void Initialize(Dictionary<string, List<ImprovementData>> improvementFamilies) {
            _buildingsMap = new Dictionary<string, BuildingCityData>();
            foreach (BuildingCityData data in buildings) {
                // For duplicate names the first entry is kept and later ones are only logged, so
                // lookups return the first.
                if (!_buildingsMap.Keys.Contains(data.name)) {
                    _buildingsMap.Add(data.name, data);
                }
                else {
                    Logger.Log(LogCategory.Data, "Duplicated building name: {0}", data.name);
                }
            }

            _improvementsMap = new Dictionary<string, ImprovementCityData>();
            foreach(ImprovementCityData data in improvements) {
                if (!_improvementsMap.Keys.Contains(data.name)) {
                    _improvementsMap.Add(data.name, data);
                }
                else {
                    Logger.Log(LogCategory.Data, "Duplicated improvement name: {0}", data.name);
                }
            }

            // Placeholders are 24 by 24 and laid out in rows starting at (600, 350). x grows by 24
            // and wraps once it passes 600 + 8 * 24 = 792, so a row holds nine, at x = 600, 624,
            // ..., 792, before y moves down to 374.
            if (UnityEngine.Debug.isDebugBuild) {
                int xMax = 600;
                int xi   = xMax;
                int yi   = 350;
                int max  = 8;
                int size = 24;

                // Verificando in-game vs city.json:
                string missing = string.Empty;
                foreach(List<ImprovementData> improvements in improvementFamilies.Values) {
                    // Each family list must hold at least one entry, because its first entry
                    // supplies the family name.
                    ImprovementData missingData = improvements[0];
                    string missingFamily = missingData.family;

                    if (!_buildingsMap.Keys.Contains(missingFamily)) {
                        missing += string.Format(" \"{0}\" ", missingFamily);

                        BuildingCityData building = BuildingCityData.CreateBuildingCityData(missingFamily, xi, yi, size, size);
                        xi += size;
                        if (xi > xMax + max * size) {
                            xi = xMax;
                            yi += size;
                        }
                        // Placeholders go into both the list and the map, so lookups find them and
                        // the reverse check below does not report them.
                        buildings.Add(building);
                        _buildingsMap.Add(missingFamily, building);
                    }
                }

                if (missing != string.Empty) {
                    Logger.Log(LogCategory.Data, "Building in game not exist in city.json: \n{0}", missing);
                }


                // Verificando city.json vs in-game:
                missing = string.Empty;
                // Collects layout building names that match no improvement family key.
                foreach(string buildingMap in _buildingsMap.Keys) {
                    if (!improvementFamilies.Keys.Contains(buildingMap)) {
                        missing += string.Format(" \"{0}\" ", buildingMap);
                    }
                }

                if (missing != string.Empty) {
                    Logger.Log(LogCategory.Data, "Building in city.json not exist in game: \n{0}", missing);
                }
            }
        }

        public void DeSerialize(BinaryReader reader) {
            name = reader.ReadString();
            w = reader.ReadInt16();
            h = reader.ReadInt16();

            // Each list reads a 16-bit count and then that many entries, buildings first and
            // improvements second. Capacity holds the count because Add never grows it.
            buildings = new List<BuildingCityData>(reader.ReadUInt16());
            for (int i = 0; i < buildings.Capacity; i++) {
                BuildingCityData building = new BuildingCityData();
                building.DeSerialize(reader);
                buildings.Add(building);
            }

            improvements = new List<ImprovementCityData>(reader.ReadUInt16());
            for (int i = 0; i < improvements.Capacity; i++) {
                ImprovementCityData improvement = new ImprovementCityData();
                improvement.DeSerialize(reader);
                improvements.Add(improvement);
            }
        }
    }
}

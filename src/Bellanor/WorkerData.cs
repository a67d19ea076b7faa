/*
 * Holds one worker definition read from a binary stream and exposes its twelve discipline levels
 * as a map keyed by the names in StaticData.DISCIPLINES. Display texts come from the game's text
 * service, using the worker itself or its uid. The map is built on first access from the int
 * fields, so DeSerialize must run before disciplines is first read.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;

namespace Bellanor
{
	public class WorkerData {
		private Dictionary<string,long> _disciplines;

		public string uid = null;
		public int flag = 0;
		public int metalworking = 0;
		public int woodworking = 0;
		public int textileworking = 0;
		public int alchemy = 0;
		public int channeling = 0;
		public int weaponcrafting = 0;
		public int armormaking = 0;
		public int craftsmanship = 0;
		public int jewelry = 0;
		public int enchanting = 0;
		public int tinkering = 0;
		public int mastery = 0;
		public string startingRecipes = null;
		public float xpScale = 0;
		public int payBase = 0;
		public float payScale = 0;
		public int pointsPerLevel = 0;
		public string hash = null;
		
		// Properties
		public string name {
			get { return Game.instance.text.GetWorkerText(this); }
		}

		// Text key is the worker uid followed by "_nicename".
		public string nicename
		{
		    get
		    {
		        return Game.instance.text.GetText(uid + "_nicename", true, true, false);
		    }
		}

		public Dictionary<string, long> disciplines {
			get {
				// Built once and cached, so later changes to the int fields do not show up in the
				// map. Slot positions must match the DISCIPLINES array, e.g. index 0 is
				// metalworking and index 11 is mastery, and the array needs at least twelve names.
				if (_disciplines == null) {
					_disciplines = new Dictionary<string, long>();
					_disciplines[StaticData.DISCIPLINES[0]] = metalworking;
					_disciplines[StaticData.DISCIPLINES[1]] = woodworking;
					_disciplines[StaticData.DISCIPLINES[2]] = textileworking;
					_disciplines[StaticData.DISCIPLINES[3]] = alchemy;
					_disciplines[StaticData.DISCIPLINES[4]] = channeling;
					_disciplines[StaticData.DISCIPLINES[5]] = weaponcrafting;
					_disciplines[StaticData.DISCIPLINES[6]] = armormaking;
					_disciplines[StaticData.DISCIPLINES[7]] = craftsmanship;
					_disciplines[StaticData.DISCIPLINES[8]] = jewelry;
					_disciplines[StaticData.DISCIPLINES[9]] = enchanting;
					_disciplines[StaticData.DISCIPLINES[10]] = tinkering;
					_disciplines[StaticData.DISCIPLINES[11]] = mastery;
				}
				return _disciplines;
			}
		}

		/// <summary>
		/// Fields are read in a fixed order and width, so reordering a read or changing its type
		/// misreads every later field.
		/// </summary>
		public void DeSerialize(BinaryReader reader)
		{
			uid = reader.ReadString();
			flag = reader.ReadInt32();
			// Discipline levels and pointsPerLevel are stored as unsigned 16-bit values, so each
			// lies in 0 to 65535 before widening to int.
			metalworking = reader.ReadUInt16();
			woodworking = reader.ReadUInt16();
			textileworking = reader.ReadUInt16();
			alchemy = reader.ReadUInt16();
			channeling = reader.ReadUInt16();
			weaponcrafting = reader.ReadUInt16();
			armormaking = reader.ReadUInt16();
			craftsmanship = reader.ReadUInt16();
			jewelry = reader.ReadUInt16();
			enchanting = reader.ReadUInt16();
			tinkering = reader.ReadUInt16();
			mastery = reader.ReadUInt16();
			startingRecipes = reader.ReadString();
			xpScale = reader.ReadSingle();
			payBase = reader.ReadInt32();
			payScale = reader.ReadSingle();
			pointsPerLevel = reader.ReadUInt16();
			hash = reader.ReadString();
		}
	}
}

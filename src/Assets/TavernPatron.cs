/*
 * Wraps a tavern visitor backed by either quest data or adventure data. Each constructor records
 * its kind in type and sets only the matching data property, leaving the other null.
 */
namespace Bellanor
{
	[NetworkObjectMetaData]
	public class TavernPatron : NetworkObject
	{
		public enum TavernPatronType
		{
			Quest,
			Adventure,
			Unknown
		}

		public TavernPatron(QuestData questData)
		{
			_type = TavernPatron.TavernPatronType.Quest;
			_questData = questData;
		}

		public TavernPatron(AdventureData adventureData)
		{
			_type = TavernPatron.TavernPatronType.Adventure;
			_adventureData = adventureData;
		}

		private AdventureData _adventureData;
		private QuestData _questData;

		private TavernPatronType _type = TavernPatronType.Unknown;

		public TavernPatronType type
		{
			get
			{
				return _type;
			}
		}

		public AdventureData adventureData
		{
			get
			{
				return _adventureData;
			}
		}

		public QuestData questData
		{
			get
			{
				return _questData;
			}
		}

		public Customer customer
		{
			get
			{
				return null;
			}
		}
	}
}

/*
 * Holds one gem package record of ids, counts and price strings, read field by field from a binary
 * stream; the fields stay unset until DeSerialize runs.
 */
using UnityEngine;
using System;
using System.IO;

namespace Bellanor
{
	public class GemPackageData
	{
		public String uid;
		public int priority;
		public int info;
		public int gems;
		public int kreds;
		public int days;
		public string usd;
		public string rmb;
		public string hash;
		public string productUnit;
		public string descriptionChina;

		public GemPackageData ()
		{
		}

		public void DeSerialize (BinaryReader reader)
		{
			// Strings use BinaryReader's length-prefixed format, and the eleven fields are read in
			// a fixed order, so any layout change on the stream side must be mirrored here.
			this.uid = reader.ReadString ();
			this.priority = reader.ReadInt32 ();
			this.info = reader.ReadInt32 ();
			this.gems = reader.ReadInt32 ();
			this.kreds = reader.ReadInt32 ();
			this.days = reader.ReadInt32 ();
			this.usd = reader.ReadString ();
			this.rmb = reader.ReadString ();
            this.hash = reader.ReadString();
            this.productUnit = reader.ReadString();
            this.descriptionChina = reader.ReadString();
        }
    }
}

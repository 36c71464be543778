/*
 * Loads a hash-to-name table once, from the text resource "data/bhd5data", when the class is first
 * used, and serves lookups from it. Each line must have the form "hash:name" with a decimal
 * unsigned hash. GetHumanReadableName answers single queries, and AllEntries copies the whole
 * table out as hash/name pairs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class Bhd5HashLookup
{
	private static readonly Dictionary<uint, string> LookupTable;

	public Bhd5HashLookup()
	{
	}

	static Bhd5HashLookup()
	{
		Bhd5HashLookup.LookupTable = new Dictionary<uint, string>();
		TextAsset textAsset = (TextAsset)Resources.Load("data/bhd5data", typeof(TextAsset));
		using (StringReader reader = new StringReader(textAsset.text))
		{
			string line;
			while ((line = reader.ReadLine()) != null)
			{
				// A name that contains a colon splits into more than two parts, so that line is
				// rejected. An empty line gives one part and is logged too.
				string[] split = line.Split(new char[] { ':' });
				if (split.Length != 2)
				{
					Debug.LogWarning(string.Format("Malformed BHD5 lookup entry: {0}", line));
				}
				else
				{
					uint hash;
					if (!uint.TryParse(split[0], out hash))
					{
						Debug.LogWarning(string.Format("Invalid hash in BHD5 lookup: {0}", split[0]));
					}
					else
					{
						// Dictionary.Add throws on a repeated hash, so a duplicate line aborts the
						// static constructor.
						Bhd5HashLookup.LookupTable.Add(hash, split[1]);
					}
				}
			}
		}
	}

	public static string GetHumanReadableName(uint hash)
	{
		if (!Bhd5HashLookup.LookupTable.ContainsKey(hash))
		{
			// Unknown hashes give an empty string rather than null or an exception.
			return string.Empty;
		}
		return Bhd5HashLookup.LookupTable[hash];
	}

	/// <summary>
	/// Returns a fresh array in the dictionary's enumeration order, so callers can change it
	/// without touching the table.
	/// </summary>
	internal static Bhd5HashLookup.Bhd5HashToName[] AllEntries()
	{
		int count = Bhd5HashLookup.LookupTable.Count;
		Bhd5HashLookup.Bhd5HashToName[] bhd5HashToNameArray = new Bhd5HashLookup.Bhd5HashToName[count];
		int num = 0;
		foreach (KeyValuePair<uint, string> entry in Bhd5HashLookup.LookupTable)
		{
			bhd5HashToNameArray[num] = new Bhd5HashLookup.Bhd5HashToName(entry.Key, entry.Value);
			num++;
		}
		return bhd5HashToNameArray;
	}

	internal class Bhd5HashToName
	{
		internal uint Hash;

		internal string Name;

		internal Bhd5HashToName(uint hash, string name)
		{
			this.Hash = hash;
			this.Name = name;
		}
	}
}

using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// A kind of hero, from StreamingAssets/characters.json. tokenID is the item that holds its pieces.
/// </summary>
public class GSCharacter
{
	public string id;
	public int classID;
	public int tokenID;

	private static List<GSCharacter> s_characters;

	private static List<GSCharacter> All
	{
		get
		{
			if (s_characters == null)
				s_characters = Newtonsoft.Json.JsonConvert.DeserializeObject<List<GSCharacter>>(File.ReadAllText(Path.Combine(Application.streamingAssetsPath, "characters.json")));
			return s_characters;
		}
	}

	public static GSCharacter ByClassID(int classID)
	{
		return All.FirstOrDefault(x => x.classID == classID);
	}

	public static GSCharacter ByTokenID(int tokenID)
	{
		return All.FirstOrDefault(x => x.tokenID == tokenID);
	}
}

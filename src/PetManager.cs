using System;
using System.Collections.Generic;

/// <summary>
/// Changes to the user's pets, each raising its event. A pet is held by the hero it is equipped on.
/// </summary>
public static class PetManager
{
	public static event Action<List<Pet>, string> OnAnyUpdate;
	public static event Action<Pet, string> OnNewPetAdded;
	public static event Action<Pet, string> OnPetEquipped;
	public static event Action<Pet, string> OnPetUpgraded;
	public static event Action<Pet, string> OnPetSold;

	/// <summary>
	/// Puts each pet on the owned hero its unitID names.
	/// </summary>
	public static void UpdatePets(List<Pet> pets, string source)
	{
		foreach (Pet p in pets)
			if (BlitzHelper.currentUser.units.ContainsKey(p.unitID))
				BlitzHelper.currentUser.units[p.unitID].pet = p;
		if (OnAnyUpdate != null)
			OnAnyUpdate(pets, source);
	}

	public static void AddPet(Pet pet, string source)
	{
		if (OnNewPetAdded != null)
			OnNewPetAdded(pet, source);
	}

	public static void EquipPet(Pet pet, Character hero, string source)
	{
		pet.unitID = hero.unitID;
		hero.pet = pet;
		if (OnPetEquipped != null)
			OnPetEquipped(pet, source);
	}

	public static void UpgradePet(Pet pet, string source)
	{
		pet.level++;
		if (OnPetUpgraded != null)
			OnPetUpgraded(pet, source);
	}

	/// <summary>
	/// Takes the pet off its hero.
	/// </summary>
	public static void SellPet(Pet pet, string source)
	{
		Character hero;
		if (BlitzHelper.currentUser.units.TryGetValue(pet.unitID, out hero) && hero.pet == pet)
			hero.pet = null;
		pet.unitID = 0;
		if (OnPetSold != null)
			OnPetSold(pet, source);
	}
}

/*
 * Holds one grade's recipe and look, built one of four ways: a plain finish, a grain-only finish
 * with its own emission, a tint mix of a basis grade, or a berry pigment variant of a basis grade.
 * Each constructor sets only the fields its kind uses; the rest keep defaults.
 */
using UnityEngine;
namespace Pitchit {
	internal sealed class Grade {
		internal readonly string Prefab,Name,Icon;
		internal readonly Color HandColor,Glaze,AccentColor,Emission;
		internal readonly int Finish,Amount,Pigment;
		internal readonly bool GrainOnly,Craftable;
		internal readonly Ingredient[] Ingredients;

		internal Grade(string id,string name,string icon,int finish,Color hand,Color glaze,int amount,params Ingredient[] ingredients){
			Prefab=id;Name=name;Icon=icon;Finish=finish;HandColor=hand;Glaze=glaze;Amount=amount;Ingredients=ingredients;
			// Plain resin and sap finishes cannot be crafted.
			Craftable=finish!=Grades.Resin&&finish!=Grades.Sap;
		}
		internal Grade(string id,string name,string icon,int finish,Color hand,Color glaze,Color emission,int amount,params Ingredient[] ingredients){
			Prefab=id;Name=name;Icon=icon;Finish=finish;HandColor=hand;Glaze=glaze;Emission=emission;Amount=amount;Ingredients=ingredients;
			// Grain-only grades are always craftable.
			GrainOnly=true;Craftable=true;
		}
		internal Grade(Grade basis,Ingredient tint,string label,int finish,int pigment,Color hand,Color glaze,Color accent){
			// Keeps the basis amount and adds the tint to the basis ingredients; the finish is
			// passed in rather than derived.
			Prefab=basis.Prefab+"_Mix_"+tint.Prefab;Name=label+" "+basis.Name;Icon=basis.Icon;Finish=finish;Pigment=pigment;
			HandColor=hand;Glaze=glaze;AccentColor=accent;Amount=basis.Amount;Craftable=true;
			Ingredients=Grades.WithTint(basis.Ingredients,tint);
		}
		internal Grade(Grade basis,string berry,string label,int pigmentIndex,Color hand,Color glaze,Color accent){
			// Finish moves three per pigment, e.g. basis finish 2 with pigment 1 gives 5; the
			// recipe is always one basis item plus one berry.
			Prefab=basis.Prefab+"_"+berry;Name=label+" "+basis.Name;Icon=basis.Icon;Pigment=pigmentIndex;Finish=basis.Finish+3*pigmentIndex;
			HandColor=hand;Glaze=glaze;AccentColor=accent;Amount=1;Craftable=true;Ingredients=new[]{new Ingredient(basis.Prefab,1),new Ingredient(berry,1)};
			// Only the magecap pigment glows, with a strength chosen by the basis finish.
			if(pigmentIndex==Grades.Magecap)Emission=basis.Finish==Grades.Resin?new Color(.011f,.026f,.052f):basis.Finish==Grades.Tar?new Color(.007f,.017f,.037f):new Color(.012f,.02f,.046f);
		}
	}
}

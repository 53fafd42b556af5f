/*
 * Coats wood building pieces by swapping their renderers' shared materials for tinted copies, and
 * undoes it. Refresh reads the piece's synchronized coated and finish values and turns them into a
 * tier with Resolve. It then either keeps the current visual, or tears it down through Forget and
 * builds a new one. Coated copies are cached per source material in Variants and
 * reference-counted, so pieces with the same wood and tier share one material. Each piece's Visual
 * records the renderers it changed, which Restore uses to put originals back and release copies;
 * Dispose does this for every piece.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pitchit {
	internal static class Finishes {
		static readonly int ColorProperty=Shader.PropertyToID("_Color");
		static readonly int BaseColor=Shader.PropertyToID("_BaseColor");
		static readonly int Glossiness=Shader.PropertyToID("_Glossiness");
		static readonly int GlossMapScale=Shader.PropertyToID("_GlossMapScale");
		static readonly int Smoothness=Shader.PropertyToID("_Smoothness");
		static readonly int EmissionColor=Shader.PropertyToID("_EmissionColor");
		static readonly int SpecColor=Shader.PropertyToID("_SpecColor");
		/// <summary>
		/// Matched as case-insensitive substrings of the material and texture names; a hit on any
		/// NonWood word rejects the name before these are checked.
		/// </summary>
		static readonly string[] Wood={"wood","plank","board","beam","timber","log","shingle","stake","palisade","dvergrtownpieces","dvergrdoor","spiralstair","spiralstari","hexagonaldoor","yggdrasil","shoot_stack","shootstack","scaledwall"};
		static readonly string[] NonWood={"metal","iron","bronze","copper","steel","stone","marble","nail","hinge","cloth","rope","snow","ice","wet","moss","leaf","leaves","grass","thatch"};
		/// <summary>
		/// For split meshes this also keeps the native mesh, the replacement mesh and the exact
		/// material array assigned, so Restore can tell whether they are still in place.
		/// </summary>
		sealed class Binding {
			internal Renderer Renderer;
			internal Variant[] Slots;
			internal MeshFilter Filter;
			internal Mesh NativeMesh;
			internal Mesh SplitMesh;
			internal Material[] SplitMaterials;
		}
		/// <summary>
		/// A coated copy of one source material in one box; References counts the Slots entries
		/// across all bindings that point at it.
		/// </summary>
		sealed class Variant {
			internal Material Source;
			internal Material Coated;
			internal Texture FrostSource;
			internal int Slot;
			internal int References;
		}
		sealed class Visual {
			internal readonly List<Binding> Bindings=new List<Binding>();
			internal int Tier;
		}
		/// <summary>
		/// Per source material, a fixed array of 117 boxes indexed by the slot GetVariant computes.
		/// </summary>
		static readonly Dictionary<Material,Variant[]> Variants=new Dictionary<Material,Variant[]>();
		/// <summary>
		/// An entry is added even when no renderer changed, so the same tier is skipped on the next
		/// refresh.
		/// </summary>
		static readonly Dictionary<WearNTear,Visual> Pieces=new Dictionary<WearNTear,Visual>();

		/// <summary>
		/// Uncoated gives 0; coated gives the grade's finish, or 1 when ByFinish returns null for
		/// the stored finish.
		/// </summary>
		internal static int Resolve(int coated,int finish){return coated==1?(Grades.ByFinish(finish)?.Finish??1):0;}

		internal static void Refresh(WearNTear w){
			if(!Plugin.Running||!w||!w.m_noRoofWear)return;
			switch(w.m_materialType){case WearNTear.MaterialType.Wood:case WearNTear.MaterialType.HardWood:case WearNTear.MaterialType.ChoppedWood:break;default:return;}
			ZNetView view=w.GetComponent<ZNetView>();
			if(!view||!view.IsValid())return;
			ZDO zdo=view.GetZDO();
			int desired=Resolve(zdo.GetInt("teldalio.pitchit.coated.v1",0),zdo.GetInt("teldalio.pitchit.finish.v1",0));
			Visual applied;
			// Any other tier is torn down first, so a coated copy is never used as the source for
			// another copy.
			if(Pieces.TryGetValue(w,out applied)){if(applied.Tier==desired)return;Forget(w);}
			if(desired==0||!Coating.Eligible(w))return;
			Visual visual=new Visual{Tier=desired};
			// Only grain-only grades get a band seed from the piece position; -1 sends every wood
			// material to its plain tier box.
			int bandSeed=Grades.ByFinish(desired).GrainOnly?GrainMask.Index(zdo.GetPosition()):-1;
			bool floorPattern=bandSeed>=0&&zdo.GetPrefab()==FloorBoards.Prefab;
			// Inactive children are included so renderers of hidden states are coated too.
			MeshRenderer[] renderers=w.GetComponentsInChildren<MeshRenderer>(true);
			for(int r=0;r<renderers.Length;r++){
				MeshRenderer renderer=renderers[r];
				// Snow overlays are never coated, nor renderers under a wet object that is
				// separate from the new, worn and broken ones.
				if(!renderer||renderer==w.m_snow||renderer==w.m_snowWorn||renderer==w.m_snowBroken)continue;
				if(w.m_wet&&w.m_wet!=w.m_new&&w.m_wet!=w.m_worn&&w.m_wet!=w.m_broken&&renderer.transform.IsChildOf(w.m_wet.transform))continue;
				Material[] materials=renderer.sharedMaterials;
				// A single wood material with a known authored plank layout gets the layout's
				// mesh. Submeshes with a negative pattern value keep the original material; the
				// rest get an authored variant in band (pattern+seed)&3, e.g. pattern 3 with seed
				// 2 gives band 1.
				if(bandSeed>=0&&materials.Length==1&&IsWood(materials[0])&&AuthoredGrain.CanBind(materials[0])){
					MeshFilter authoredFilter=renderer.GetComponent<MeshFilter>();
					AuthoredGrain.Layout layout=AuthoredGrain.Find(w,zdo.GetPrefab(),authoredFilter);
					if(layout!=null){Mesh nativeMesh=authoredFilter.sharedMesh;Variant[] splitSlots=new Variant[layout.Pattern.Length];Material[] splitMaterials=new Material[splitSlots.Length];for(int s=0;s<splitMaterials.Length;s++){int band=layout.Pattern[s];if(band<0){splitMaterials[s]=materials[0];continue;}Variant box=GetVariant(materials[0],desired,(band+bandSeed)&3,true);splitSlots[s]=box;splitMaterials[s]=box.Coated;}authoredFilter.sharedMesh=layout.Mesh;renderer.sharedMaterials=splitMaterials;visual.Bindings.Add(new Binding{Renderer=renderer,Slots=splitSlots,Filter=authoredFilter,NativeMesh=nativeMesh,SplitMesh=layout.Mesh,SplitMaterials=splitMaterials});continue;}
				}
				int individualBand=-1;
				// New or worn wood floors are split into four planks plus a crosswise piece; the
				// planks get seed-rotated bands and submesh 4 uses the seed itself.
				if(floorPattern&&materials.Length==1&&IsWood(materials[0])&&FloorBoards.IsGoodOrWorn(w,renderer.transform)){
					MeshFilter filter=renderer.GetComponent<MeshFilter>();
					if(filter&&filter.sharedMesh){
						Mesh original=filter.sharedMesh;Mesh split=FloorBoards.Split(original);
						if(split){Variant[] splitSlots=new Variant[5];Material[] splitMaterials=new Material[5];for(int s=0;s<splitMaterials.Length;s++){splitSlots[s]=GetVariant(materials[0],desired,s<4?FloorBoards.Band(s,bandSeed):bandSeed);splitMaterials[s]=splitSlots[s].Coated;}filter.sharedMesh=split;renderer.sharedMaterials=splitMaterials;visual.Bindings.Add(new Binding{Renderer=renderer,Slots=splitSlots,Filter=filter,NativeMesh=original,SplitMesh=split,SplitMaterials=splitMaterials});continue;}
						// When splitting fails, a floor built from separate plank objects can
						// still get a band from this renderer's position.
						individualBand=FloorBoards.Individual(filter);
					}
				}
				Variant[] slots=null;
				for(int i=0;i<materials.Length;i++){
					Material material=materials[i];
					if(!IsWood(material))continue;
					// The slot array is created only once a wood material is found, so renderers
					// without wood add no binding.
					Variant variant=GetVariant(material,desired,individualBand<0?bandSeed:FloorBoards.Band(individualBand,bandSeed));
					if(slots==null)slots=new Variant[materials.Length];
					slots[i]=variant;materials[i]=variant.Coated;
				}
				// The edited array must be assigned back for the renderer to use it.
				if(slots!=null){renderer.sharedMaterials=materials;visual.Bindings.Add(new Binding{Renderer=renderer,Slots=slots});}
			}
			Pieces.Add(w,visual);
		}

		static bool ContainsAny(string value,string[] words){
			for(int i=0;i<words.Length;i++)if(value.IndexOf(words[i],StringComparison.OrdinalIgnoreCase)>=0)return true;
			return false;
		}
		/// <summary>
		/// A color property is required for tinting. Example: a material named "iron_plank" is
		/// rejected because it contains "iron", even though it also contains "plank".
		/// </summary>
		internal static bool IsWood(Material material){
			if(!material||!material.HasProperty(ColorProperty)&&!material.HasProperty(BaseColor))return false;
			Texture texture=material.mainTexture;
			string name=material.name+" "+(texture?texture.name:"");
			return !ContainsAny(name,NonWood)&&ContainsAny(name,Wood);
		}
		/// <summary>
		/// Returns the shared coated copy for a material, tier and band, creating it on first use;
		/// every call adds one reference that Restore later removes.
		/// </summary>
		static Variant GetVariant(Material source,int tier,int band,bool authored=false){
			Variant[] boxes;
			if(!Variants.TryGetValue(source,out boxes)){boxes=new Variant[117];Variants.Add(source,boxes);}
			// authored planks occupy their own twelve boxes, separated from full-mesh bands
			int slot=band<0?tier-1:Grades.MaxFinish+(tier-Grades.WayfinderBlue+(authored?3:0))*4+band;
			// With band -1 a tier uses box tier-1; for tier WayfinderBlue and band 2 the box is
			// MaxFinish+2, or MaxFinish+14 when authored.
			Variant variant=boxes[slot];
			if(variant==null){
				Material coated=new Material(source);
				coated.name=source.name+" (Pitchit "+tier+")";
				Grade grade=Grades.ByFinish(tier);
				Color f=grade.Glaze;
				Tint(coated,ColorProperty,f);
				Tint(coated,BaseColor,f);
				// Charcoal and Frost dull the surface; the other pigments add their own sheen,
				// with 0.14 as the default.
				bool matte=grade.Pigment==Grades.Charcoal||grade.Pigment==Grades.Frost;
				float sheen=grade.Pigment==Grades.Ember?0.26f:grade.Pigment==Grades.WaxedObsidian?0.31f:grade.Pigment==Grades.BurnishedHoney?0.24f:0.14f;
				Color specular;
				// Specular is authored only when gloss/smoothness are absent.
				if(!(Sheen(coated,Glossiness,matte,sheen)|Sheen(coated,GlossMapScale,matte,sheen)|Sheen(coated,Smoothness,matte,sheen))&&coated.HasProperty(SpecColor)){
					// Matte pigments cut specular to 58 percent; the rest raise it by 13 percent
					// plus 0.01.
					specular=coated.GetColor(SpecColor);
					coated.SetColor(SpecColor,matte
						?new Color(specular.r*0.58f,specular.g*0.58f,specular.b*0.58f,specular.a)
						:new Color(specular.r*1.13f+0.01f,specular.g*1.13f+0.01f,specular.b*1.13f+0.01f,specular.a));
				}
				Color emission=grade.Emission;
				// Emission is enabled only when the grain binding succeeds; for authored planks
				// the color goes to AuthoredGrain.Bind instead of being set here.
				if(grade.GrainOnly){
					if(authored?AuthoredGrain.Bind(coated,band,emission):coated.HasProperty(EmissionColor)&&GrainMask.Bind(coated,band)){if(!authored)coated.SetColor(EmissionColor,emission);coated.EnableKeyword("_EMISSION");coated.globalIlluminationFlags=MaterialGlobalIlluminationFlags.None;}
				}else if(emission.b>0&&coated.HasProperty(EmissionColor)){
					// For other grades with a blue emission component, each channel keeps the
					// brighter of the existing emission and the grade's.
					Color source0=coated.GetColor(EmissionColor);
					coated.SetColor(EmissionColor,new Color(Mathf.Max(source0.r,emission.r),Mathf.Max(source0.g,emission.g),Mathf.Max(source0.b,emission.b),source0.a));
					coated.EnableKeyword("_EMISSION");
					coated.globalIlluminationFlags=MaterialGlobalIlluminationFlags.None;
				}
				// The original texture is kept so the shared frosted texture can be released with
				// this copy.
				Texture frostSource=tier==Grades.FrostedSap?FrostGrain.Bind(coated):null;
				boxes[slot]=variant=new Variant{Source=source,Coated=coated,Slot=slot,FrostSource=frostSource};
			}
			variant.References++;
			return variant;
		}
		static void Tint(Material material,int property,Color factor){if(!material.HasProperty(property))return;Color c=material.GetColor(property);material.SetColor(property,new Color(c.r*factor.r,c.g*factor.g,c.b*factor.b,c.a));}
		/// <summary>
		/// Example: 0.5 with sheen 0.14 becomes 0.57, or 0.19 when matte. The return value shows
		/// whether the property exists; the caller joins the three calls with a non-short-circuit
		/// or, so every property present is adjusted.
		/// </summary>
		static bool Sheen(Material material,int property,bool matte,float sheen){if(!material.HasProperty(property))return false;float amount=material.GetFloat(property);material.SetFloat(property,matte?amount*0.38f:amount+sheen*Mathf.Clamp01(1-amount));return true;}

		internal static void Forget(WearNTear w){Visual visual;if(!Pieces.TryGetValue(w,out visual))return;Pieces.Remove(w);Restore(visual,false);}
		static void Restore(Visual visual,bool quitting){
			for(int i=0;i<visual.Bindings.Count;i++){
				Binding binding=visual.Bindings[i];Renderer renderer=binding.Renderer;
				// When quitting, renderers are left as they are and only reference counts and
				// copies are released.
				if(renderer&&!quitting){
					Material[] materials=renderer.sharedMaterials;bool shared=false;
					// A split mesh is reverted only if the mesh and every material still match
					// what was assigned; the renderer then gets its native mesh and one source
					// material back, and the slot loop below is skipped.
					if(binding.Filter&&binding.Filter.sharedMesh==binding.SplitMesh&&materials.Length==binding.Slots.Length){
						bool ours=true;
						for(int s=0;s<materials.Length;s++)ours&=materials[s]==binding.SplitMaterials[s];
						if(ours){binding.Filter.sharedMesh=binding.NativeMesh;renderer.sharedMaterials=new[]{binding.Slots[0].Source};materials=Array.Empty<Material>();}
					}
					// Only slots still showing this binding's coated material are switched back;
					// materials changed by other code stay in place.
					for(int s=0;s<materials.Length&&s<binding.Slots.Length;s++){Variant variant=binding.Slots[s];if(variant!=null&&materials[s]==variant.Coated){materials[s]=variant.Source;shared=true;}}
					if(shared)renderer.sharedMaterials=materials;
				}
				for(int slot=0;slot<binding.Slots.Length;slot++){
					Variant variant=binding.Slots[slot];if(variant==null)continue;
					// On the last reference the grain and frost bindings are released and the copy
					// is destroyed; the source's array is dropped once all its boxes are empty.
					if(--variant.References==0){
						AuthoredGrain.Unbind(variant.Coated);FrostGrain.Release(variant.FrostSource);UnityEngine.Object.Destroy(variant.Coated);
						Variant[] boxes=Variants[variant.Source];boxes[variant.Slot]=null;
						if(Array.TrueForAll(boxes,delegate(Variant x){return x==null;}))Variants.Remove(variant.Source);
					}
				}
			}
		}
		/// <summary>
		/// Restores every piece, then clears the helper caches; quitting also leaves cached floor
		/// meshes undestroyed.
		/// </summary>
		internal static void Dispose(bool quitting){foreach(Visual visual in Pieces.Values)Restore(visual,quitting);Pieces.Clear();AuthoredGrain.Dispose();FloorBoards.Dispose(quitting);GrainMask.Dispose();}
	}
}

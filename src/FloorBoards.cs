/*
 * Splits the standard wood floor mesh into one submesh per plank so each plank can take its own
 * grain band. Split checks the mesh's shape and caches one result per source mesh. Build gives
 * each 66-vertex part to the plank center nearest its x position, or to submesh 4 for the
 * crosswise piece. Individual does the same matching for floors made of separate plank objects.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pitchit {
	internal static class FloorBoards {
		internal static readonly int Prefab=StringExtensionMethods.GetStableHashCode("wood_floor");
		static readonly Dictionary<Mesh,Mesh> Cache=new Dictionary<Mesh,Mesh>();
		/// <summary>
		/// Local x centers of the four lengthwise planks, indexed by band.
		/// </summary>
		static readonly float[] Centers={-0.762f,-0.262f,0.232f,0.749f};
		internal static bool IsGoodOrWorn(WearNTear wear,Transform t){return wear.m_new&&t.IsChildOf(wear.m_new.transform)||wear.m_worn&&t.IsChildOf(wear.m_worn.transform);}

		internal static int Individual(MeshFilter filter){
			if(!filter||!filter.sharedMesh||filter.sharedMesh.vertexCount!=66||filter.sharedMesh.name!="Cube_Cube_Material"||!filter.name.StartsWith("plank",StringComparison.Ordinal))return -1;
			float x=filter.transform.localPosition.x; int band=Closest(x);
			// Example: x 0.24 is 0.008 from 0.232, giving band 2; x 0.5 is nearest 0.749 but 0.249
			// away, giving -1.
			return Mathf.Abs(x-Centers[band])<0.06f?band:-1;
		}
		static int Closest(float x){int best=0;for(int i=1;i<Centers.Length;i++)if(Mathf.Abs(x-Centers[i])<Mathf.Abs(x-Centers[best]))best=i;return best;}
		internal static Mesh Split(Mesh source){
			if(!source||!source.isReadable||source.subMeshCount!=1||source.vertexCount!=330||source.name!="wood_floor_new"&&source.name!="wood_floor_worn")return null;
			Mesh split;if(Cache.TryGetValue(source,out split))return split;
			// A rejected or failed build is cached as null, so Build is not retried for the same
			// mesh.
			try{split=Build(source);}catch(Exception exception){Plugin.Warn("Four-plank floor mesh bypass: "+exception.Message);}Cache[source]=split;return split;
		}
		static Mesh Build(Mesh source){
			// 660 indices are 220 triangles, 44 for each of the five parts.
			Vector3[] vertices=source.vertices;int[] triangles=source.GetTriangles(0,true);if(triangles.Length!=660)return null;
			List<int>[] parts=new List<int>[5];
			for(int i=0;i<parts.Length;i++)parts[i]=new List<int>(132);
			int[] bands=new int[5];bool[] used=new bool[5];

			for(int part=0;part<5;part++){
				Vector3 min=vertices[part*66],max=min;
				for(int i=part*66+1;i<(part+1)*66;i++){min=Vector3.Min(min,vertices[i]);max=Vector3.Max(max,vertices[i]);}
				Vector3 size=max-min;float center=(max.x+min.x)*.5f;
				// The crosswise piece is about 2 long in x and 0.25 to 0.4 deep; a lengthwise
				// plank must be about 0.5 by 2 and sit near a center, and each band may be claimed
				// only once.
				bool crosswise=size.x>1.8f&&size.x<2.1f&&size.z>.25f&&size.z<.4f&&min.y<52.48f&&max.y<52.58f;
				int band=crosswise?4:Closest(center);
				if(!crosswise&&(size.x<.44f||size.x>.56f||size.z<1.94f||size.z>2.04f||min.y<52.52f||max.y>52.65f||Mathf.Abs(center-Centers[band])>.05f))return null;
				if(used[band])return null;bands[part]=band;used[band]=true;
			}
			for(int i=0;i<triangles.Length;i+=3){
				int a=triangles[i],b=triangles[i+1],c=triangles[i+2],part=a/66;
				// A triangle spanning two parts means the layout is not the expected one.
				if(part!=b/66||part!=c/66)return null;
				int target=bands[part];
				parts[target].Add(a);parts[target].Add(b);parts[target].Add(c);
			}
			if(Array.Exists(parts,delegate(List<int> part){return part.Count!=132;}))return null;
			Mesh mesh=UnityEngine.Object.Instantiate(source);
			mesh.name=source.name+" (Pitchit 4 planks)";mesh.subMeshCount=parts.Length;
			for(int i=0;i<parts.Length;i++)mesh.SetTriangles(parts[i],i,false);
			mesh.bounds=source.bounds;return mesh;
		}
		/// <summary>
		/// Example: slot 3 with seed 2 gives 5&amp;3, band 1.
		/// </summary>
		internal static int Band(int slot,int seed){return (slot+seed)&3;}
		internal static void Dispose(bool quitting){if(!quitting)foreach(Mesh mesh in Cache.Values)if(mesh)UnityEngine.Object.Destroy(mesh);Cache.Clear();}
	}
}

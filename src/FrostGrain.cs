/*
 * Builds frosted copies of wood textures for the Frosted Sap finish and shares them per source
 * texture with a user count. Bind swaps a material's main texture for the frosted copy and returns
 * the original, which the caller later passes to Release. The copy is destroyed when its last user
 * releases it. Build reads the texture back through a render texture, finds grain valleys and
 * edges from brightness, and blends pale blue marks along noise paths.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pitchit {
	internal static class FrostGrain {
		sealed class Shared { internal Texture2D Texture; internal int Users; }
		static readonly Dictionary<Texture,Shared> Cache=new Dictionary<Texture,Shared>();
		/// <summary>
		/// Only twelve distinct source textures get a frosted copy; further materials keep their
		/// texture.
		/// </summary>
		const int Limit=12;

		internal static Texture Bind(Material material){
			Texture source=material.mainTexture;
			// A null return means the texture was left unchanged and there is nothing to release.
			if(!(source is Texture2D)||source.width<64||source.height<64||SystemInfo.graphicsDeviceType==UnityEngine.Rendering.GraphicsDeviceType.Null)return null;
			Shared shared;
			if(!Cache.TryGetValue(source,out shared)){
				if(Cache.Count>=Limit)return null;
				Texture2D built;try{built=Build(source);}catch(Exception exception){Plugin.Warn("Frost coat retained base glaze: "+exception.GetType().Name);return null;}
				if(!built)return null;
				Cache.Add(source,shared=new Shared{Texture=built});
			}
			material.mainTexture=shared.Texture;shared.Users++;return source;
		}
		internal static void Release(Texture source){Shared shared;if(source&&Cache.TryGetValue(source,out shared)&&--shared.Users<=0){Cache.Remove(source);UnityEngine.Object.Destroy(shared.Texture);}}

		/// <summary>
		/// Mixes cell coordinates into a fixed value, so a cell gets the same mark on every build.
		/// </summary>
		static uint Hash(int x,int y){int h=unchecked(x*unchecked((int)0x9E3779B9)^y*unchecked((int)0x85EBCA6B)^unchecked((int)0xA511E9B3));h=unchecked((h^(int)((uint)h>>16))*unchecked((int)0x7FEB352D));h=unchecked((h^(int)((uint)h>>15))*unchecked((int)0x846CA68B));return unchecked((uint)(h^(int)((uint)h>>16)));}

		static Texture2D Build(Texture source){
			int width=Math.Min(1024,source.width),height=Math.Min(1024,source.height);
			// Blitting into a temporary render texture lets ReadPixels read textures that are not
			// CPU-readable; the size is capped at 1024.
			RenderTexture previous=RenderTexture.active,scratch=RenderTexture.GetTemporary(width,height,0,RenderTextureFormat.ARGB32,RenderTextureReadWrite.sRGB);
			Texture2D readback=null;
			try{
				Graphics.Blit(source,scratch);RenderTexture.active=scratch;
				readback=new Texture2D(width,height,TextureFormat.RGBA32,false,false);readback.ReadPixels(new Rect(0,0,width,height),0,0,false);readback.Apply(false,false);
				Color32[] pixels=readback.GetPixels32();float[] luma=new float[pixels.Length];
				for(int i=0;i<luma.Length;i++)luma[i]=(.2126f*pixels[i].r+.7152f*pixels[i].g+.0722f*pixels[i].b)/255f;
				// The neighbor distance scales with size: 1024 wide gives 5, 256 gives 2.
				int neighbor=Mathf.Max(2,Mathf.Min(width,height)/192);
				for(int y=neighbor+1;y<height-neighbor-1;y++)for(int x=neighbor+1;x<width-neighbor-1;x++){
					int index=y*width+x;float value=luma[index];if(value<.07f||value>.84f||pixels[index].a<225)continue;
					// radial is positive where the pixel is darker than both neighbors along an
					// axis; ring measures the brightness step across the pixel.
					float radial=Mathf.Max(Mathf.Min(luma[index-neighbor],luma[index+neighbor])-value,Mathf.Min(luma[index-neighbor*width],luma[index+neighbor*width])-value);
					float ring=Mathf.Max(Mathf.Abs(luma[index+neighbor]-luma[index-neighbor]),Mathf.Abs(luma[index+neighbor*width]-luma[index-neighbor*width]));
					float earlywood=Mathf.SmoothStep(0,1,Mathf.InverseLerp(.009f,.072f,radial));
					float troughs=Mathf.SmoothStep(0,1,Mathf.InverseLerp(.055f,.12f,ring))*(1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(.15f,.23f,ring)));
					// Coordinates are rescaled to 512 units so noise and cell sizes look the same
					// at any resolution.
					float texX=x*512f/width,texY=y*512f/height;
					float sap=Mathf.PerlinNoise(texX*.024f+19.3f,texY*.035f+5.1f);
					float path=Mathf.SmoothStep(0,1,Mathf.InverseLerp(.49f,.72f,sap));if(path<.008f)continue;
					// Each 19-unit cell gets a hash-chosen origin offset of 6 to 13 and a
					// direction, producing one short curved mark.
					int cellX=Mathf.FloorToInt(texX/19),cellY=Mathf.FloorToInt(texY/19);uint random=Hash(cellX,cellY);
					float along=texX-(cellX*19+6+(random&7)),across=texY-(cellY*19+6+((random>>3)&7));
					float offset=(random&64)==0?along:-along,lateral=Mathf.Abs(across);
					float curve=Mathf.Min(Mathf.Abs(offset-across*.62f),Mathf.Abs(offset+across*.68f));
					float cup=(1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(.32f,1.45f,curve)))*(1-Mathf.SmoothStep(0,1,Mathf.InverseLerp(1.65f,4.4f,lateral)));
					// Coverage is capped at 0.57; the pixel then moves toward (190,225,251) by
					// that amount, keeping alpha.
					float amount=Mathf.Min(.57f,path*(.36f*earlywood+.16f*troughs+.47f*cup*Mathf.Clamp01(earlywood+troughs*.55f)+.042f));
					if(amount<.002f)continue;Color32 color=pixels[index];
					pixels[index]=new Color32((byte)Mathf.RoundToInt(Mathf.Lerp(color.r,190,amount)),(byte)Mathf.RoundToInt(Mathf.Lerp(color.g,225,amount)),(byte)Mathf.RoundToInt(Mathf.Lerp(color.b,251,amount)),color.a);
				}
				// Apply with true, true builds mipmaps and drops the CPU copy of the pixels.
				Texture2D coated=new Texture2D(width,height,TextureFormat.RGBA32,true,false);coated.name="Pitchit Frosted Sap grain: "+source.name;coated.filterMode=source.filterMode;coated.anisoLevel=source.anisoLevel;coated.mipMapBias=source.mipMapBias;coated.wrapModeU=source.wrapModeU;coated.wrapModeV=source.wrapModeV;coated.SetPixels32(pixels);coated.Apply(true,true);return coated;
			}finally{
				// Restores the previously active render target and frees scratch resources even
				// when reading fails.
				RenderTexture.active=previous;RenderTexture.ReleaseTemporary(scratch);if(readback)UnityEngine.Object.Destroy(readback);
			}
		}
	}
}

/*
 * Replaces an item prefab's look with a low-poly pouch built from embedded OBJ and MTL text, and
 * gives the item an embedded PNG icon. Apply decides whether rendering work runs: headless servers
 * skip the icon and materials but still build the mesh, because the drop collider is sized from
 * its bounds. ApplyModel reads material colors, groups triangles by material into submeshes,
 * disables the prefab's existing renderers and colliders, and adds one fitted BoxCollider.
 * BagState pairs an item with its inventory, envelope and a mutable payload string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace LorroTia.EnchantingSatchel {
internal static class SatchelAppearance {
    /// <summary>
    /// Looks up the resource by its full manifest name; a missing resource throws instead of
    /// yielding an empty model.
    /// </summary>
    private static string Text(string name) {
        using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream(name)??throw new InvalidOperationException("Missing embedded asset: "+name)) using(StreamReader reader=new StreamReader(stream)) return reader.ReadToEnd();
    }
    internal static void Apply(GameObject prefab,ItemDrop.ItemData item) {
        bool renderVisuals=!Plugin.IsHeadless;
        if(renderVisuals) ApplyIcon(item);
        else Plugin.Trace("Headless server: skipping satchel icon, shaders, and rendering; retaining model bounds and drop collider.");
        ApplyModel(prefab,renderVisuals);
    }
    private static void ApplyIcon(ItemDrop.ItemData item) {
        using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("dl_satchel_icon.png")??throw new InvalidOperationException("Missing embedded satchel icon.")) using(MemoryStream png=new MemoryStream()) {
            // The 2x2 size is only a starting size, since LoadImage resizes the texture to the
            // decoded PNG; point filtering keeps pixel edges hard.
            stream.CopyTo(png); Texture2D t=new Texture2D(2,2,TextureFormat.RGBA32,false);t.name="dl_satchel_icon";t.filterMode=FilterMode.Point;t.wrapMode=TextureWrapMode.Clamp;
            if(!ImageConversion.LoadImage(t,png.ToArray())) throw new InvalidDataException("Satchel icon PNG could not be decoded.");
            // The sprite covers the whole image, pivots at its centre at 100 pixels per unit, and
            // replaces any icons the item already had.
            item.m_shared.m_icons=new Sprite[]{Sprite.Create(t,new Rect(0,0,t.width,t.height),new Vector2(.5f,.5f),100)};
            Plugin.Trace("Loaded blue satchel icon: "+t.width+"x"+t.height+", transparent PNG, point sampling.");
        }
    }
    private static void ApplyModel(GameObject prefab,bool renderVisuals) {
        Renderer[] renderers=prefab.GetComponentsInChildren<Renderer>(true); Material template=null;
        if(renderVisuals) {
            foreach(Renderer r in renderers) Plugin.Trace("Source renderer "+r.name+": "+r.GetType().Name+"; materials="+string.Join(", ",r.sharedMaterials.Where(m=>m).Select(m=>m.name+" ["+m.shader.name+"]"))+".");
            // Takes the first material from a mesh or skinned renderer that has both _Color and
            // _MainTex and whose shader name lacks "particle" in any case, so the new surfaces
            // reuse the prefab's own lit shader.
            template=renderers.Where(r=>r is MeshRenderer||r is SkinnedMeshRenderer).SelectMany(r=>r.sharedMaterials).FirstOrDefault(m=>m&&m.shader&&m.HasProperty("_Color")&&m.HasProperty("_MainTex")&&m.shader.name.IndexOf("particle",StringComparison.OrdinalIgnoreCase)<0);
            // Tries Custom/Creature, then Standard; the fallback must expose _Color and _MainTex
            // because every surface copy sets them.
            if(!template) { Shader s=Shader.Find("Custom/Creature")??Shader.Find("Standard"); if(!s) throw new InvalidOperationException("No suitable lit item shader available for the satchel mesh."); template=new Material(s){name="dl_satchel_lit_fallback"}; if(!template.HasProperty("_Color")||!template.HasProperty("_MainTex")) throw new InvalidOperationException("Satchel fallback shader lacks color/texture support."); }
            Plugin.Trace("Satchel material template: "+template.name+"; shader="+template.shader.name+"; supports color="+template.HasProperty("_Color")+".");
        }
        // Faces that appear before any usemtl line fall into the "cloth" group.
        var materials=ParseMaterials(Text("dl_satchel_model.mtl"));var verts=new List<Vector3>();var outVerts=new List<Vector3>();var groups=new Dictionary<string,List<int>>(StringComparer.Ordinal);string current="cloth";
        // Only v, usemtl and f lines are read. Faces must have exactly three corners, and only the
        // index before the first slash is used, converted from 1-based. For example, "f 3/1/2 5 7"
        // appends copies of verts[2], verts[4] and verts[6]. Corners are never shared, so
        // recalculated normals give flat shading.
        foreach(string line in Text("dl_satchel_model.obj").Split('\n')){var p=line.Trim().Split(new[]{' ','\t'},StringSplitOptions.RemoveEmptyEntries);if(p.Length==0||p[0].StartsWith("#"))continue;if(p[0]=="v")verts.Add(new Vector3(Number(p[1]),Number(p[2]),Number(p[3])));else if(p[0]=="usemtl")current=p[1];else if(p[0]=="f"){if(p.Length!=4)throw new InvalidDataException("Satchel model must be triangulated.");if(!groups.TryGetValue(current,out var list))groups.Add(current,list=new List<int>());for(int i=1;i<=3;i++){int source=int.Parse(p[i].Split('/')[0],System.Globalization.CultureInfo.InvariantCulture)-1;if(source<0||source>=verts.Count)throw new InvalidDataException("Invalid model vertex reference.");list.Add(outVerts.Count);outVerts.Add(verts[source]);}}}
        if(outVerts.Count==0)throw new InvalidDataException("Satchel mesh is empty.");
        // UVs are planar from x and y: a vertex at (0.1, 0.2, z) maps to (0.8, 0.6).
        Mesh mesh=new Mesh{name="dl_EnchantingSatchel_mesh"};mesh.SetVertices(outVerts);mesh.SetColors(Enumerable.Repeat(Color.white,outVerts.Count).ToList());mesh.SetUVs(0,outVerts.Select(v=>new Vector2(v.x*3+.5f,v.y*3)).ToList());mesh.subMeshCount=groups.Count;var surfaceMaterials=new List<Material>();int sub=0;
        foreach(var group in groups) {
            // The submesh index and the material list advance in the same loop, so material i
            // always draws submesh i; when headless, the list stays empty.
            mesh.SetTriangles(group.Value,sub++); if(!renderVisuals) continue; // headless: topology retained, no client materials/icon/shaders
            // The white texture leaves the MTL Kd color as the only tint. Looking up materials
            // throws if a usemtl name had no Kd entry.
            Material m=new Material(template){name="dl_satchel_"+group.Key};if(m.HasProperty("_MainTex"))m.SetTexture("_MainTex",Texture2D.whiteTexture);if(m.HasProperty("_BumpMap"))m.SetTexture("_BumpMap",null);if(m.HasProperty("_Color"))m.SetColor("_Color",materials[group.Key]);if(m.HasProperty("_Glossiness"))m.SetFloat("_Glossiness",.04f);if(m.HasProperty("_Metallic"))m.SetFloat("_Metallic",0f);if(m.HasProperty("_EmissionColor"))m.SetColor("_EmissionColor",Color.black);if(m.HasProperty("_EmissiveColor"))m.SetColor("_EmissiveColor",Color.black);if(m.HasProperty("_EmissionMap"))m.SetTexture("_EmissionMap",Texture2D.blackTexture);m.DisableKeyword("_EMISSION");Plugin.Trace("Surface "+group.Key+": shader="+m.shader.name+"; tint="+materials[group.Key]+"; emission disabled.");surfaceMaterials.Add(m);
        }
        // Bounds must be current here because the collider below is sized from them.
        mesh.RecalculateNormals();mesh.RecalculateBounds();
        if(renderVisuals) {GameObject viewObject=new GameObject("dl_satchel_visual"){layer=prefab.layer};viewObject.transform.SetParent(prefab.transform,false);viewObject.AddComponent<MeshFilter>().sharedMesh=mesh;viewObject.AddComponent<MeshRenderer>().sharedMaterials=surfaceMaterials.ToArray();}
        // The renderer array was captured before the new child existed, so the pouch renderer
        // stays enabled.
        foreach(Renderer r in renderers) r.enabled=false;
        foreach(Collider c in prefab.GetComponentsInChildren<Collider>(true)) c.enabled=false;
        // Padding of 0.01 per axis keeps a flat model from producing a zero-thickness box.
        var collider=prefab.AddComponent<BoxCollider>();collider.center=mesh.bounds.center;collider.size=mesh.bounds.size+new Vector3(.01f,.01f,.01f);
        var rb=prefab.GetComponent<Rigidbody>();if(rb)rb.ResetCenterOfMass();
        Plugin.Trace("Applied original low-poly pouch: "+(outVerts.Count/3)+" triangles, "+surfaceMaterials.Count+" materials, bounds "+mesh.bounds.size+". Native drop/network components retained.");
    }
    private static float Number(string value)=>float.Parse(value,System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Maps each newmtl name to its Kd color with alpha 1; a repeated Kd overwrites the earlier
    /// one, and a Kd before any newmtl is stored under an empty name.
    /// </summary>
    private static Dictionary<string,Color> ParseMaterials(string text){var colors=new Dictionary<string,Color>(StringComparer.Ordinal);string name="";foreach(string line in text.Split('\n')){var p=line.Trim().Split(new[]{' ','\t'},StringSplitOptions.RemoveEmptyEntries);if(p.Length==0)continue;if(p[0]=="newmtl")name=p[1];else if(p[0]=="Kd")colors[name]=new Color(Number(p[1]),Number(p[2]),Number(p[3]));}return colors;}
}
/// <summary>
/// Groups an item with its inventory and envelope, which are fixed at construction; only Payload
/// can be reassigned.
/// </summary>
internal sealed class BagState {
    internal readonly ItemDrop.ItemData Owner;internal readonly Inventory Inventory;internal readonly StorageEnvelope Envelope;internal string Payload;
    internal BagState(ItemDrop.ItemData owner,Inventory inventory,StorageEnvelope envelope,string payload){Owner=owner;Inventory=inventory;Envelope=envelope;Payload=payload;}
}
}

/*
 * Turns a zone layout into one cached picture of an isometric map, then tints that picture per
 * zone. Render builds a hidden scene on its own layer: a painted ground wash, per-zone tilemaps,
 * landmarks and reefs. A camera that only sees that layer draws the scene into a RenderTexture,
 * which a full-stretch RawImage shows. Every material shares the coast and owner textures from
 * Ground and the per-zone style array. The camera runs for only a few frames after a build or an
 * Appearance change and is then switched off, so the image stays static until something changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Expedition.Client.Core;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Tilemaps;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace Expedition.Client.UI
{
    /// <summary>
    /// Owns every generated object and frees it through Release, so a rebuild or destroy leaves no
    /// textures or materials behind.
    /// </summary>
    public sealed class AdventureTilemapView : MonoBehaviour
    {
        /// <summary>
        /// Layer 31 matches the camera's culling mask of int.MinValue, which is bit 31 alone, so
        /// the camera sees only these objects.
        /// </summary>
        const int SceneryLayer=31;
        static readonly ProfilerMarker GenerateMarker=new ProfilerMarker("FenvoVio.Atlas.Generate");
        /// <summary>
        /// Everything in owned is destroyed in Release; materials is kept so style changes can be
        /// pushed to every generated material.
        /// </summary>
        GameObject scenery; Camera mapCamera; RawImage picture; RenderTexture target; Grid grid;readonly List<Material> materials=new(); readonly List<UnityEngine.Object> owned=new();
        /// <summary>
        /// One style vector per zone, indexed like the field's territories; Appearance handles at
        /// most 32 zones.
        /// </summary>
        readonly Vector4[] styles=new Vector4[32];
        /// <summary>
        /// revision holds the token of the last build; renderFrames counts the LateUpdates left
        /// before the camera switches off.
        /// </summary>
        AdventureTileKit[] kits; AdventureTilemapDetails details; Texture2D coastMask,ownerTexture; string revision;int renderFrames;
        public AdventureMapPresentationData Composition{get;private set;} public int CellCount{get;private set;} public double GenerationMilliseconds{get;private set;}
        public bool CameraIdle=>mapCamera!=null && !mapCamera.enabled;public int GenerationCount{get;private set;}
        public int CacheRenderCount{get;private set;}
        /// <summary>
        /// Sums the runtime size of each distinct texture behind all kit and detail sprites, so a
        /// shared atlas is counted once; it is 0 before the first Render.
        /// </summary>
        public long TextureMemoryBytes{get{if(kits==null)return 0;return kits.SelectMany(k=>k.terrain.Concat(k.edges).Concat(k.roads).Concat(k.clearings??Array.Empty<Tile>()).Concat(k.blends??Array.Empty<Tile>()).Concat(k.decorations).Select(t=>t.sprite).Concat(k.landmarks)).Concat(details==null?Array.Empty<UnityEngine.Sprite>():details.sea.Concat(details.shores.Select(t=>t.sprite)).Concat(details.bridges.SelectMany(b=>b.tiles).Select(t=>t.sprite))).Where(s=>s!=null).Select(s=>s.texture).Distinct().Sum(t=>UnityEngine.Profiling.Profiler.GetRuntimeMemorySizeLong(t));}}
        /// <summary>
        /// catalog must not be null here, because its daily_boss is read directly; the token
        /// changes when the catalog signature, the boss key or the tilemap changes.
        /// </summary>
        public void Render(AdventureMapPresentationData map,AdventureZoneCatalog catalog)
        {
            Composition=map;string token=AdventureMapPlacement.Signature(catalog)+"|"+catalog.daily_boss?.boss_key+"|"+map.tilemap;
            // A matching token with a live scene returns at once, so repeated calls cost nothing;
            // otherwise all old objects are released before the rebuild.
            if(revision==token&&scenery!=null)return;using var measure=GenerateMarker.Auto();var clock=Stopwatch.StartNew();revision=token;Release();
            var field=map.tilemapField;
            details=ClientContent.Load<AdventureTilemapDetails>("QuaveZo/MapPresentation/Tilemap/details");
            // Kits line up with field.territories by index; the daily boss territory takes its kit
            // from the boss key rather than from its own kitKey.
            kits=field.territories.Select(t=>Kit(t.key=="__daily_boss__"?field.VisualKit(t.key,catalog.daily_boss?.boss_key):t.kitKey,catalog.ForKey(t.key)?.theme)).ToArray();
            // The 10000,10000 offset is the same one Material writes into _MapWorld, so shaders
            // can map world positions back to the field.
            scenery=new GameObject("AtlasTilemapScenery"){hideFlags=HideFlags.DontSave,layer=SceneryLayer};scenery.transform.position=new Vector3(10000,10000,0);
            // The isometric cell is twice as wide as it is tall, and the whole grid is scaled by
            // tileWidth.
            var territories=Child("PaintedTerritories",scenery.transform);grid=territories.AddComponent<Grid>();grid.cellLayout=GridLayout.CellLayout.Isometric;grid.cellSize=new Vector3(.84f,.42f,1);grid.transform.localScale=Vector3.one*field.settings.tileWidth;
            var cameraObject=Child("AtlasRenderCamera",scenery.transform);mapCamera=cameraObject.AddComponent<Camera>();
            // An orthographic size of half the height makes the view exactly field.Height tall;
            // sorting along the up axis orders overlapping sprites by their y position.
            cameraObject.transform.localPosition=new Vector3(0,0,-10);mapCamera.orthographic=true;mapCamera.orthographicSize=field.Height*.5f;mapCamera.aspect=field.settings.aspect;mapCamera.cullingMask=int.MinValue;mapCamera.clearFlags=CameraClearFlags.SolidColor;mapCamera.backgroundColor=Color.clear;mapCamera.nearClipPlane=.1f;mapCamera.farClipPlane=20;mapCamera.allowHDR=false;mapCamera.allowMSAA=false;mapCamera.transparencySortMode=TransparencySortMode.CustomAxis;mapCamera.transparencySortAxis=Vector3.up;
            // The width is clamped to between 512 and the device limit; for example, a renderWidth
            // of 4096 on a device capped at 2048 gives 2048, and an aspect of 1.6 then gives a
            // height of 1280.
            int width=Mathf.Clamp(Application.platform==RuntimePlatform.WebGLPlayer?field.settings.webRenderWidth:field.settings.renderWidth,512,SystemInfo.maxTextureSize);target=new RenderTexture(width,Mathf.RoundToInt(width/field.settings.aspect),16,RenderTextureFormat.ARGB32){name="CachedPaintedAtlas",filterMode=FilterMode.Bilinear,hideFlags=HideFlags.DontSave};target.Create();owned.Add(target);mapCamera.targetTexture=target;
            // The display image is created once and kept across rebuilds; Release only clears its
            // texture.
            if(picture==null)
            {
                var canvas=new GameObject("PaintedTilemapCanvas",typeof(RectTransform),typeof(CanvasRenderer),typeof(RawImage));canvas.transform.SetParent(transform,false);
                picture=canvas.GetComponent<RawImage>();picture.raycastTarget=false;picture.rectTransform.anchorMin=Vector2.zero;picture.rectTransform.anchorMax=Vector2.one;picture.rectTransform.offsetMin=picture.rectTransform.offsetMax=Vector2.zero;
            }
            picture.texture=target;
            var presentation=new Material(ClientContent.Load<Shader>("QuaveZo/MapPresentation/Tilemap/PaintedMapCache"))
            {hideFlags=HideFlags.DontSave};
            owned.Add(presentation);picture.material=presentation;
            // The order matters: Ground sets coastMask and ownerTexture, which every material made
            // later in Populate and OceanDetails picks up.
            Ground(field);Populate(field);OceanDetails(field);
            // A new camera starts enabled; with 3, LateUpdate counts 2, 1, 0 and then -1, so the
            // camera is switched off on the fourth LateUpdate.
            renderFrames=3;GenerationCount++;GenerationMilliseconds=clock.Elapsed.TotalMilliseconds;
        }
        /// <summary>
        /// A key that fails Safe or loads nothing falls back to a kit chosen by zone theme, and any
        /// other theme gets whispering_woods.
        /// </summary>
        static AdventureTileKit Kit(string key,string theme)
        {
            var kit=Safe(key)?ClientContent.Load<AdventureTileKit>("QuaveZo/MapPresentation/Tilemap/Kits/"+key):null;
            if(kit!=null)return kit;
            string fallback=theme=="snow"?"frostscar":theme=="volcanic"?"dragons_maw":theme=="rift"?"void_rift":theme=="wetland"?"venom_marsh":theme=="coast"?"saltwind_coast":theme=="mountain"?"broken_highlands":"whispering_woods";
            return ClientContent.Load<AdventureTileKit>("QuaveZo/MapPresentation/Tilemap/Kits/"+fallback);
        }
        /// <summary>
        /// Accepts only non-empty keys made of letters, digits and underscores, so nothing else is
        /// joined into a load path.
        /// </summary>
        static bool Safe(string key)=>!string.IsNullOrEmpty(key)&&key.All(c=>char.IsLetterOrDigit(c)||c=='_');
        GameObject Child(string name,Transform parent){var result=new GameObject(name){hideFlags=HideFlags.DontSave,layer=SceneryLayer};result.transform.SetParent(parent,false);return result;}
        /// <summary>
        /// zone is a kit index for tiles and landmarks, -1 for the land wash and -2 for reefs; for
        /// the negative values _SourceLabels is never set.
        /// </summary>
        Material Material(int zone,Vector4 heading=default,bool landmark=false,bool transition=false,bool supplement=false)
        {
            var material=new Material(ClientContent.Load<Shader>("QuaveZo/MapPresentation/Tilemap/IllustratedTiles"))
            {hideFlags=HideFlags.DontSave};
            // The heading cut is passed only to landmark materials; every other material gets
            // zero.
            material.SetFloat("_Zone",zone);material.SetVector("_HeadingCut",landmark?heading:Vector4.zero);
            var field=Composition.tilemapField;material.SetVector("_MapWorld",new Vector4(10000-field.settings.worldWidth*.5f,10000-field.Height*.5f,field.settings.worldWidth,field.Height));
            if(coastMask!=null)material.SetTexture("_CoastMap",coastMask);
            if(ownerTexture!=null)material.SetTexture("_OwnerMap",ownerTexture);
            // The w component marks the biome for the shader: snow gives 1, volcanic gives -1 and
            // all others give 0.
            material.SetVectorArray("_BiomeTints",kits.Select(k=>{int biome=k.biome=="snow"?1:k.biome=="volcanic"?-1:0;return new Vector4(k.groundTint.r,k.groundTint.g,k.groundTint.b,biome);}).ToArray());
            if(zone>=0&&zone<kits.Length&&!supplement)
            {
                var labels=landmark?kits[zone].sourceLabels:transition?kits[zone].transitionLabels:kits[zone].groundLabels;
                // A label set that does not have exactly five entries is replaced by five zero
                // vectors.
                material.SetVectorArray("_SourceLabels",labels!=null&&labels.Length==5?labels:new Vector4[5]);
            }
            // This resets the shared styles array to neutral, so right after a build every zone
            // looks unstyled until Appearance sees a difference and pushes it.
            for(int i=0;i<styles.Length;i++)styles[i]=Vector4.one;material.SetVectorArray("_Styles",styles);
            materials.Add(material);owned.Add(material);return material;
        }
        void Ground(AdventureTilemapField field)
        {
            // The wash is 512 pixels wide and its height follows the aspect: an aspect of 1.6
            // gives 320 rows, each sampled at its pixel centre in 0..1 space.
            int height=Mathf.RoundToInt(512/field.settings.aspect);var pixels=new Color32[512*height];var owners=new Color32[pixels.Length];
            for(int y=0;y<height;y++)for(int x=0;x<512;x++)
            {
                Vector2 p=new((x+.5f)/512,(y+.5f)/height);int index=y*512+x;
                if(field.Contains(p))
                {
                    int zone=field.Owner(p);Color tint=kits[zone].groundTint;
                    float amount=field.Transition(p,zone,out int other);tint=Color.Lerp(tint,kits[other].groundTint,amount);
                    // Perlin noise scales the tint by 0.9 to 1.15 so large areas of one colour
                    // look painted rather than flat.
                    float noise=Mathf.PerlinNoise(p.x*90+17,p.y*90+field.settings.seed%500);tint*=.9f+noise*.25f;tint.a=1;
                    // Owner pixels store zone+1 and neighbour+1 so that 0 means off the land; blue
                    // holds the blend amount, so 0.5 becomes 128.
                    pixels[index]=tint;owners[index]=new Color32((byte)(zone+1),(byte)(other+1),(byte)Mathf.RoundToInt(amount*255),255);
                }
            }
            var texture=new Texture2D(512,height,TextureFormat.RGBA32,false){name="GeneratedBiomeWash",wrapMode=TextureWrapMode.Clamp,hideFlags=HideFlags.DontSave};
            // Applying with makeNoLongerReadable drops the CPU copy once the data is on the GPU.
            texture.SetPixels32(pixels);texture.Apply(false,true);owned.Add(texture);
            // Owner data is linear and point-filtered so zone ids are never mixed between pixels;
            // coastMask holds the same data with bilinear filtering, which softens the edges.
            var owner=new Texture2D(512,height,TextureFormat.RGBA32,false,true)
            {name="TerritoryOwnership",filterMode=FilterMode.Point,wrapMode=TextureWrapMode.Clamp,hideFlags=HideFlags.DontSave};
            owner.SetPixels32(owners);owner.Apply(false,true);owned.Add(owner);ownerTexture=owner;
            coastMask=new Texture2D(512,height,TextureFormat.RGBA32,false,true)
            {name="SoftCoastlineMask",filterMode=FilterMode.Bilinear,wrapMode=TextureWrapMode.Clamp,hideFlags=HideFlags.DontSave};
            coastMask.SetPixels32(owners);coastMask.Apply(false,true);owned.Add(coastMask);
            // At 128 pixels per unit the sprite is 4 units wide, and the scale below stretches it
            // to worldWidth.
            var sprite=UnityEngine.Sprite.Create(texture,new Rect(0,0,512,height),Vector2.one*.5f,128);owned.Add(sprite);
            var object3d=Child("GeneratedLandCanvas",scenery.transform);var renderer=object3d.AddComponent<SpriteRenderer>();renderer.sprite=sprite;renderer.sortingOrder=-90;
            object3d.transform.localScale=Vector3.one*(field.settings.worldWidth/sprite.bounds.size.x);
            var landMaterial=Material(-1);landMaterial.SetTexture("_OwnerMap",owner);renderer.sharedMaterial=landMaterial;
        }
        /// <summary>
        /// Order 0 is for ground layers and order 1 for decorations; actual, when given, replaces
        /// the kit's own sprite list.
        /// </summary>
        Tilemap Map(string name,int owner,int order,bool transition=false,bool supplement=false,TileBase[] actual=null)
        {
            var child=Child(name,grid.transform);var map=child.AddComponent<Tilemap>();map.tileAnchor=new Vector3(.5f,.5f,0);
            var renderer=child.AddComponent<TilemapRenderer>();renderer.mode=TilemapRenderer.Mode.Individual;renderer.sortingOrder=order;renderer.sortOrder=TilemapRenderer.SortOrder.TopRight;
            renderer.sharedMaterial=Material(owner,kits[owner].headingCut,transition:transition,supplement:supplement);
            // Every tile layer is clipped to the coastline in the shader.
            renderer.sharedMaterial.SetFloat("_ClipCoast",1);
            var actualSprites=actual!=null?actual.OfType<Tile>().Select(t=>t.sprite).Distinct().ToArray():
                (order==1?kits[owner].decorations.Select(t=>t.sprite).ToArray():
                transition?(kits[owner].blends??Array.Empty<Tile>()).Concat(kits[owner].innerCorners??Array.Empty<Tile>()).Concat(kits[owner].outerCorners??Array.Empty<Tile>()).Select(t=>t.sprite).ToArray():
                kits[owner].terrain.Concat(kits[owner].roads).Concat(kits[owner].edges).Concat(kits[owner].clearings??Array.Empty<Tile>()).Select(t=>t.sprite).Distinct().ToArray());
            // Sprite rects are normalised to the texture's UV space, at most 16 per material; for
            // example, a 128x64 rect at x=256 in a 1024x512 texture becomes (0.25, 0, 0.125,
            // 0.125).
            renderer.sharedMaterial.SetVectorArray("_SpriteRects",actualSprites.Take(16).Select(SpriteRect).ToArray());
            // Only ground layers get _FloorRects, built from tiles rather than distinct sprites.
            if(order==0)
            {
                var catalog=actual!=null?actual.OfType<Tile>().Distinct().ToArray():transition?(kits[owner].blends??Array.Empty<Tile>()):kits[owner].terrain.Concat(kits[owner].roads).Concat(kits[owner].clearings??Array.Empty<Tile>()).ToArray();
                var rects=catalog.Take(16).Select(t=>{var r=t.sprite.rect;var texture=t.sprite.texture;return new Vector4(r.x/texture.width,r.y/texture.height,r.width/texture.width,r.height/texture.height);}).ToArray();
                renderer.sharedMaterial.SetVectorArray("_FloorRects",rects);
            }
            return map;
        }
        static Vector4 SpriteRect(UnityEngine.Sprite sprite)
        {var r=sprite.rect;return new Vector4(r.x/sprite.texture.width,r.y/sprite.texture.height,r.width/sprite.texture.width,r.height/sprite.texture.height);}
        /// <summary>
        /// Scans a 97 by 97 cell square and picks one tile for each cell on land; later rules win
        /// over earlier ones.
        /// </summary>
        void Populate(AdventureTilemapField field)
        {
            // Deep transition cells all use the first whispering_woods clearing, whatever the
            // zone's own kit is.
            CellCount=0;var clearing=ClientContent.Load<AdventureTileKit>("QuaveZo/MapPresentation/Tilemap/Kits/whispering_woods").clearings[0];
            var rows=new List<Vector3Int>[kits.Length];var cells=new List<TileBase>[kits.Length];
            var blendRows=new List<Vector3Int>[kits.Length];var blendCells=new List<TileBase>[kits.Length];
            var detailRows=new List<Vector3Int>[kits.Length];var detailCells=new List<TileBase>[kits.Length];
            var paintedRows=new List<Vector3Int>[kits.Length];var paintedCells=new List<TileBase>[kits.Length];
            for(int zone=0;zone<kits.Length;zone++){rows[zone]=new();cells[zone]=new();detailRows[zone]=new();detailCells[zone]=new();blendRows[zone]=new();blendCells[zone]=new();paintedRows[zone]=new();paintedCells[zone]=new();}
            for(int x=-48;x<=48;x++)for(int y=-48;y<=48;y++)
            {
                // The cell centre is moved to local space and scaled by tileWidth, because the
                // grid object itself carries that scale.
                var coordinate=new Vector3Int(x,y,0);Vector2 local=(Vector2)grid.CellToLocalInterpolated(coordinate+new Vector3(.5f,.5f,0))*field.settings.tileWidth;
                Vector2 p=field.Normalized(local);if(!field.Contains(p))continue;
                int zone=field.Owner(p);var kit=kits[zone];
                float amount=field.Transition(p,zone,out int other);
                var hash=AdventureTilemapField.Hash($"{x}:{y}:{field.settings.seed}");
                // A cell counts as an edge when a probe 0.025 below, to the right or to the left
                // leaves the land; no probe is taken above.
                bool edge=!field.Contains(p+new Vector2(0,-0.025f))||!field.Contains(p+new Vector2(.025f,0))||!field.Contains(p+new Vector2(-.025f,0));
                var tile=kit.terrain[hash%kit.terrain.Length];
                var painted=false;
                float regionNoise=Mathf.PerlinNoise(local.x*.37f+18,local.y*.37f+field.settings.seed%113);
                // Clearings replace terrain wherever the regional noise is above the kit's
                // density, so a lower density gives more open ground.
                if(kit.clearings!=null&&kit.clearings.Length>0&&regionNoise>kit.density)tile=kit.clearings[hash%kit.clearings.Length];
                bool blendTile=false;
                if(amount>.07f&&kit.blends!=null&&kit.blends.Length>0)
                {
                    // The blend amount from 0.07 to 0.46 picks a blend tile; for example, 0.265
                    // maps to 0.5, which with four blends gives index 2.
                    int blendIndex=Mathf.Clamp(Mathf.FloorToInt(Mathf.InverseLerp(.07f,.46f,amount)*kit.blends.Length),0,kit.blends.Length-1);
                    tile=kit.blends[blendIndex];
                    if(kit.innerCorners!=null&&kit.innerCorners.Length>0&&amount>.25f&&hash%7==0)
                    {
                        Vector2 side=new(field.settings.tileWidth/field.settings.worldWidth*.5f,field.settings.tileWidth/field.Height*.25f);
                        bool northeastOutside=field.Owner(p+side)!=zone;
                        bool northwestOutside=field.Owner(p+new Vector2(-side.x,side.y))!=zone;
                        // When both upper probes fall in another zone the cell is in a concave
                        // spot and uses inner corners; otherwise it uses outer corners.
                        var cornerPool=northeastOutside&northwestOutside?kit.innerCorners:kit.outerCorners;
                        if(cornerPool!=null&&cornerPool.Length>0)tile=cornerPool[hash%cornerPool.Length];
                    }
                }
                // About two of every three edge cells take an edge tile; roads then cover four of
                // every five road cells.
                if(edge&&hash%3!=0)tile=kit.edges[hash%kit.edges.Length];
                else if(Road(field,local,zone)&&hash%5!=0)tile=kit.roads[hash%kit.roads.Length];
                if(!edge&&amount>.18f&&details!=null)
                {
                    // Bridge art exists only for biome pairs that BridgeBiome resolves; the bridge
                    // has to match that name exactly.
                    string bridge=BridgeBiome(kit.biome,kits[other].biome);
                    var painting=details.bridges.FirstOrDefault(item=>item.biome==bridge);
                    if(painting!=null&&painting.tiles.Length>0){tile=painting.tiles[hash%painting.tiles.Length];painted=true;}
                }
                if(!edge&&amount>.42f){tile=clearing;painted=true;}
                // Cells are sorted by how their tile was chosen, so each tilemap's material sees
                // only the sprite family it was set up for.
                if(painted){paintedRows[zone].Add(coordinate);paintedCells[zone].Add(tile);}
                else if((kit.blends!=null&&Array.IndexOf(kit.blends,tile)>=0)||(kit.innerCorners!=null&&Array.IndexOf(kit.innerCorners,tile)>=0)||(kit.outerCorners!=null&&Array.IndexOf(kit.outerCorners,tile)>=0))
                {blendRows[zone].Add(coordinate);blendCells[zone].Add(tile);}
                else {rows[zone].Add(coordinate);cells[zone].Add(tile);}
                CellCount++;
                // Decorations are denser in transitions, where one in 7 hashes gets one, than
                // elsewhere, where one in 29 does; edge cells get none.
                if(!edge&&(amount>.15f?hash%7==0:hash%29==0))
                {
                    var detail=kit.decorations[hash%kit.decorations.Length];
                    detailRows[zone].Add(coordinate);detailCells[zone].Add(detail);
                }
            }
            for(int zone=0;zone<kits.Length;zone++)
            {
                Map(field.territories[zone].key+"/Terrain",zone,0).SetTiles(rows[zone].ToArray(),cells[zone].ToArray());
                Map(field.territories[zone].key+"/BiomeEdges",zone,0,true).SetTiles(blendRows[zone].ToArray(),blendCells[zone].ToArray());
                Map(field.territories[zone].key+"/Transitions",zone,1).SetTiles(detailRows[zone].ToArray(),detailCells[zone].ToArray());
                // Bridge layers are built only when used and pass their real tiles, because those
                // tiles come from shared details rather than the kit.
                if(paintedRows[zone].Count>0)Map(field.territories[zone].key+"/PaintedBridges",zone,0,supplement:true,actual:paintedCells[zone].ToArray()).SetTiles(paintedRows[zone].ToArray(),paintedCells[zone].ToArray());
                // The last zone and zones outside band 1 get a 3.4-wide main landmark; band 1
                // zones get 4.1 and a second, smaller one.
                Landmark(field,zone,0,Vector2.zero,zone==kits.Length-1?3.4f:field.territories[zone].band==1?4.1f:3.4f);
                if(field.territories[zone].band==1)Landmark(field,zone,1,new Vector2(1.15f,-.65f),1.65f);
            }
        }
        /// <summary>
        /// Forest and mountain are neutral: two neutrals give forest, and one neutral gives the
        /// other biome's common name, such as wetland turning into blight; two non-neutral biomes
        /// give null.
        /// </summary>
        static string BridgeBiome(string first,string second)
        {
            bool Neutral(string biome)=>biome=="forest"||biome=="mountain";
            string Common(string biome)=>biome switch{"moonwood"or"crystal"=>"rift","wetland"=>"blight","sunken"=>"coast",_=>biome};
            if(Neutral(first))return Neutral(second)?"forest":Common(second);
            return Neutral(second)?Common(first):null;
        }
        void OceanDetails(AdventureTilemapField field)
        {
            // Candidates form a 20 by 13 grid in normalised space, each shifted by up to 0.01 on
            // each axis by its hash.
            if(details==null||details.sea.Length==0)return;var sites=new List<Vector2>();
            for(int row=1;row<14;row++)for(int column=1;column<21;column++)
            {
                var h=AdventureTilemapField.Hash($"sea:{column}:{row}:{field.settings.seed}");
                Vector2 p=new Vector2(column/21f,row/14f)+new Vector2(((float)(h%11)-5)*.002f,((float)(h/11%11)-5)*.002f);
                // A site is skipped if it is on land, if two hashes in three say no, or if it lies
                // within about 0.084 of an earlier reef (the square root of 0.007).
                if(field.Contains(p)||h%3!=0||sites.Any(q=>(q-p).sqrMagnitude<.007f))continue;
                bool nearby=false;
                // A reef is placed only when one of eight probes 0.065 away reaches land, so reefs
                // hug the coast.
                for(int i=0;i<8;i++)nearby|=field.Contains(p+new Vector2(Mathf.Cos(i*Mathf.PI/4)*.065f,Mathf.Sin(i*Mathf.PI/4)*.065f));
                if(!nearby)continue;sites.Add(p);
                var sprite=details.sea[h%details.sea.Length];
                var reef=Child("CoastalReef"+sites.Count,scenery.transform).AddComponent<SpriteRenderer>();
                reef.sprite=sprite;reef.sortingOrder=-20;reef.sharedMaterial=Material(-2,supplement:true);reef.sharedMaterial.SetFloat("_OceanOnly",1);
                // Width ranges from 0.8 to 1.16 world units in steps of 0.09, set by the hash.
                var point=field.World(p);reef.transform.localPosition=new Vector3(point.x,point.y,0);reef.transform.localScale=Vector3.one*((.8f+((h%5)*.09f))/sprite.bounds.size.x);
            }
        }
        /// <summary>
        /// Roads run from a territory's anchor to its two nearest neighbours along curves that
        /// bulge sideways by up to 0.3 at the midpoint; a position within 0.2 of either curve is a
        /// road.
        /// </summary>
        static bool Road(AdventureTilemapField field,Vector2 world,int owner)
        {
            var territory=field.territories[owner];Vector2 start=field.World(territory.anchor);
            foreach(var other in field.territories.Where(p=>p!=territory).OrderBy(p=>(p.anchor-territory.anchor).sqrMagnitude).Take(2))
            {
                // t projects the position onto the straight segment, clamped so the ends stay
                // round.
                Vector2 end=field.World(other.anchor),d=end-start;float t=Mathf.Clamp01(Vector2.Dot(world-start,d)/d.sqrMagnitude);
                Vector2 normal=new Vector2(-d.y,d.x).normalized,curve=normal*Mathf.Sin(t*Mathf.PI)*.3f;
                if(Vector2.Distance(world,start+d*t+curve)<.2f)return true;
            }
            return false;
        }
        void Landmark(AdventureTilemapField field,int owner,int index,Vector2 offset,float width)
        {
            // A null landmark slot is skipped, so kits may leave the second slot empty.
            var sprite=kits[owner].landmarks[index];if(sprite==null)return;
            var object3d=Child(field.territories[owner].key+"/Landmark"+index,scenery.transform).AddComponent<SpriteRenderer>();object3d.sprite=sprite;object3d.sortingOrder=2;object3d.sharedMaterial=Material(owner,kits[owner].headingCut,true);
            // The landmark's single sprite rect goes into the rect array, and the feather softens
            // its cut-out edge.
            object3d.sharedMaterial.SetVectorArray("_SpriteRects",new[]{SpriteRect(sprite)});object3d.sharedMaterial.SetFloat("_SpriteFeather",.018f);
            var anchor=field.World(field.territories[owner].anchor)+offset;object3d.transform.localPosition=new Vector3(anchor.x,anchor.y,0);object3d.transform.localScale=Vector3.one*(width/sprite.bounds.size.x);
        }
        /// <summary>
        /// Call this after Render; before that it does nothing. amount blends the focus effect in,
        /// from 0 for none to 1 for full.
        /// </summary>
        public void Appearance(AdventureZoneCatalog catalog,int level,string focus,float amount)
        {
            if(scenery==null)return;bool changed=false;
            for(int zone=0;zone<Composition.tilemapField.territories.Length&&zone<styles.Length;zone++)
            {
                string key=Composition.tilemapField.territories[zone].key;var definition=catalog?.ForKey(key);
                var boss=key=="__daily_boss__"?catalog?.daily_boss:null;
                // A catalog zone locks by level; the daily boss is locked if it is missing, not
                // unlocked or above the level, so a null catalog leaves it locked.
                bool locked=definition!=null?level<definition.min_level:boss==null||!boss.unlocked||level<boss.min_level;
                bool completed=definition!=null?!definition.active:boss?.claimed==true;
                float saturation=locked?.65f:completed?.8f:1;float emphasis=locked?.5f:completed?.72f:1;
                // With amount 1, a locked zone out of focus drops to 0.65×0.57, about 0.37
                // saturation, and 0.5×0.4, which is 0.2 emphasis; the focused zone is raised to at
                // least 0.92 and 0.9.
                if(focus!=null&&key!=focus){saturation*=Mathf.Lerp(1,.57f,amount);emphasis*=Mathf.Lerp(1,.4f,amount);}
                else if (key==focus){saturation=Mathf.Lerp(saturation,Mathf.Max(saturation,.92f),amount);emphasis=Mathf.Lerp(emphasis,Mathf.Max(emphasis,.9f),amount);}
                var value=new Vector4(saturation,emphasis,1,0);changed|=styles[zone]!=value;styles[zone]=value;
            }
            // Materials and the camera are touched only when some zone's style actually changed.
            if(!changed)return;foreach(var m in materials)m.SetVectorArray("_Styles",styles);
            // Two more frames are rendered, and only while the component is active.
            renderFrames=2;mapCamera.enabled=isActiveAndEnabled;
        }
        /// <summary>
        /// Counts down one frame per LateUpdate and turns the camera off below zero, keeping the
        /// last image in the texture.
        /// </summary>
        void LateUpdate(){if(mapCamera!=null&&mapCamera.enabled&&--renderFrames<0)mapCamera.enabled=false;}
        /// <summary>
        /// CacheRenderCount shows how often the cached image was really redrawn.
        /// </summary>
        void CameraRendered(ScriptableRenderContext context,Camera camera){if(camera==mapCamera)CacheRenderCount++;}
        void OnDisable(){RenderPipelineManager.endCameraRendering-=CameraRendered;if(scenery!=null)scenery.SetActive(false);}
        /// <summary>
        /// Re-enabling redraws two frames because the texture may not hold the latest image.
        /// </summary>
        void OnEnable(){RenderPipelineManager.endCameraRendering+=CameraRendered;if(scenery!=null){scenery.SetActive(true);mapCamera.enabled=true;renderFrames=2;}}
        void OnDestroy(){Release();}
        void Release()
        {
            // The target texture is detached from the camera and the image before it is destroyed.
            if(mapCamera!=null){mapCamera.targetTexture=null;mapCamera.enabled=false;}if(picture!=null)picture.texture=null;
            // RenderTextures are released before Destroy; the display image is not in owned and
            // stays for the next build.
            if(scenery!=null)Destroy(scenery);scenery=null;materials.Clear();foreach(var item in owned){if(item is RenderTexture rt)rt.Release();if(item!=null)Destroy(item);}owned.Clear();
        }
    }
}

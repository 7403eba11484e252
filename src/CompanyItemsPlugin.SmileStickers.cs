/*
 * Keeps the smiley stickers from the paint cannon on monsters and players, and builds everything
 * that shows them: the flying disc, its sounds, the splat flecks, the sticker mesh and the
 * full-screen visor tint. TickSmileFaces runs per target kind and either expires a face or makes
 * FollowSmileFace build and show its sticker. BuildSmileSticker picks an anchor bone and aim,
 * SmileSurface gathers the nearby body triangles in sticker space, and ProjectSticker drapes a
 * disc mesh over them. Art and sounds are created lazily once through PrepareSmileArt, and
 * ResetSmiles destroys every sticker and shot visual and clears the shared dictionaries.
 */
using BepInEx;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

namespace PrzedmiotyKompanii;
public sealed partial class CompanyItemsPlugin:BaseUnityPlugin{
 void TickSmileFaces(bool enemyTargets){
  // enemySmiles and playerSmiles share this one routine, and expiredSmiles is reused scratch space
  // that is cleared on each tick.
  var faces=enemyTargets?enemySmiles:playerSmiles;expiredSmiles.Clear();
  foreach(var entry in faces){
   ulong id=entry.Key;var face=entry.Value;
   EnemyAI enemy=enemyTargets?SmileEnemy(id):null;PlayerControllerB player=enemyTargets?null:PlayerByClient(id);
   // A destroyed Unity object converts to false here, so a despawned enemy or player counts as not
   // visible.
   bool visible=enemyTargets?enemy&&!enemy.isEnemyDead:player&&!player.isPlayerDead&&player.isPlayerControlled;
   // Expiry uses server time, so every peer ends a face at the same moment. Only the server
   // expires a face whose target is gone; a client hides the sticker instead and waits for the
   // server's removal.
   if(round.shipIsLeaving||net.ServerTime.Time>=face.Until||net.IsServer&&!visible)expiredSmiles.Add(id);
   else if(visible)FollowSmileFace(face,enemy,player);
   else if(face.Visual)face.Visual.gameObject.SetActive(false);
  }
  // Ids are removed after the loop so the collection is not changed while it is enumerated. The
  // server sends removal through PublishGear, with 1 marking enemy targets, while a client drops
  // only its local copy.
  foreach(ulong id in expiredSmiles)if(net.IsServer)PublishGear(GearEvent.SmileEnd,id,0,enemyTargets?1:0);else RemoveSmile(id,enemyTargets);
 }
 void RemoveSmile(ulong id,bool enemy){var faces=enemy?enemySmiles:playerSmiles;if(!faces.TryGetValue(id,out var face))return;ReleaseSmileSticker(face);faces.Remove(id);}
 /// <summary>
 /// Destroys the per-face mesh as well as the GameObject, because ProjectSticker creates a new Mesh
 /// for each sticker. Nulling the fields leaves a kept SmileFace reporting no visual.
 /// </summary>
 static void ReleaseSmileSticker(SmileFace face){
  if(face.Visual)Object.Destroy(face.Visual.gameObject);
  if(face.Mesh)Object.Destroy(face.Mesh);
  face.Visual=null;face.Mesh=null;face.Renderer=null;
 }
 void ResetSmiles(){
  foreach(var face in enemySmiles.Values)ReleaseSmileSticker(face);foreach(var face in playerSmiles.Values)ReleaseSmileSticker(face);
  foreach(var visual in smileShotVisuals.Values)if(visual.Root)Object.Destroy(visual.Root.gameObject);
  enemySmiles.Clear();playerSmiles.Clear();smileShots.Clear();smileShotVisuals.Clear();smileSequence=0;
 }
 void PrepareSmileArt(){
  // smilePaint serves as the built-once flag for all smile art and both sounds.
  if(smilePaint)return;
  PrepareGearArt();
  smilePaint=Finish(new Color(1.12f,.76f,.035f),true);
  smileEdge=Finish(new Color(.72f,.32f,.019f),true);
  // The phase 570t−870t² gives a pitch that falls from 570 Hz by 1740 Hz per second, (1−p)³ fades
  // it out, and min(1,t·500) ramps it in over the first 2 ms so it starts without a click.
  smilePop=Synth("Smile Cannon pop",.23f,(t,p,noise)=>(.39f*Mathf.Sin(Mathf.PI*2f*(570f*t-870f*t*t))+.16f*noise)*Mathf.Pow(1-p,3)*Mathf.Min(1,t*500f));
  // The pitch sweeps from 240 Hz at the start to 70 Hz at the end (p=1), and the attack ramp lasts
  // about 1.7 ms.
  smileImpact=Synth("Paint splat",.28f,(t,p,noise)=>(.24f*Mathf.Sin(Mathf.PI*2f*t*(240f-170f*p))+.26f*noise*Mathf.Cos(t*220f))*Mathf.Pow(1-p,2.4f)*Mathf.Min(1,t*580f));
 }
 Transform BuildSmileDisc(string name){
  PrepareSmileArt();
  Transform root=new GameObject(name).transform;
  Part("Amber rim",root,gearTube,smileEdge,Vector3.zero,new Vector3(1,1,.14f));
  Part("Yellow face",root,gearTube,smilePaint,Vector3.forward*.06f,new Vector3(.95f,.95f,.1f));
  Part("Reflective stripe",root,sphere,gearYellow,new Vector3(-.24f,.33f,.11f),new Vector3(.22f,.055f,.025f)).localRotation=Quaternion.Euler(0,0,21);
  // side takes only −1 and 1, which mirrors one eye on each side.
  for(int side=-1;side<=1;side+=2)Part("Ink eye",root,sphere,gearRubber,new Vector3(side*.16f,.12f,.114f),new Vector3(.105f,.16f,.025f));
  for(int i=-6;i<=6;i++){
   // There are thirteen blobs along y = −0.185 + 1.96u². For example, i = ±6 gives u = ±0.246 and
   // y ≈ −0.066, the corners of the grin, and each blob is tilted i·7°, up to ±42°.
   float u=i*.041f;
   Part("Ink smile",root,sphere,gearRubber,new Vector3(u,-.185f+u*u*1.96f,.117f),new Vector3(.071f,.048f,.027f)).localRotation=Quaternion.Euler(0,0,i*7);
  }
  return root;
 }
 void ShowSmileShot(ulong id,ulong launcher,Vector3 origin,Vector3 direction){
  // Duplicate shot ids are ignored, so a repeated spawn message does not create a second disc.
  if(smileShotVisuals.ContainsKey(id))return;
  Transform root=BuildSmileDisc("Smile Cannon cartridge");
  GrabbableObject held=FindGearObject(launcher);
  Vector3 muzzle=held?held.transform.TransformPoint(SmileCannonPose.MuzzlePoint):origin;
  // If the held cannon's muzzle is more than 1.6 units from the networked origin (1.6² = 2.56),
  // the disc starts at the origin instead.
  if((muzzle-origin).sqrMagnitude>2.56f)muzzle=origin;
  // The up hint switches when the shot is nearly vertical, because LookRotation degrades when
  // forward and up are parallel.
  Vector3 hint=Mathf.Abs(direction.y)>.96f?Vector3.right:Vector3.up;
  // Looking along −direction turns the face side of the disc, built at +z, back toward the
  // shooter.
  root.SetPositionAndRotation(muzzle,Quaternion.LookRotation(-direction,hint));root.localScale=Vector3.one*.15f;
  smileShotVisuals.Add(id,new SmileShotVisual{Root=root,Origin=origin,Muzzle=muzzle,Direction=direction,Born=Time.unscaledTime});
  PlayOneShot(smilePop,muzzle,.65f,20);
 }
 void RemoveSmileShot(ulong id,Vector3 point,bool impact){
  if(smileShotVisuals.TryGetValue(id,out var visual)){if(visual.Root)Object.Destroy(visual.Root.gameObject);smileShotVisuals.Remove(id);}
  if(!impact)return;
  PrepareSmileArt();PlayOneShot(smileImpact,point,.6f,17);
  GameObject burst=new GameObject("Smile paint flecks");burst.transform.position=point;
  // Seven flecks are scattered within 0.24 units of the impact, and the whole burst is destroyed
  // 0.16 s later.
  for(int i=0;i<7;i++)Part("Paint fleck",burst.transform,sphere,smilePaint,Random.insideUnitSphere*.24f,Vector3.one*Random.Range(.025f,.06f)).localRotation=Random.rotation;
  Object.Destroy(burst,.16f);
 }
 Texture2D SmileOverlayTexture(bool sticker=false){
  // Only the visor texture is cached. The sticker variant is built on each call and is kept in
  // practice through smileStickerMaterial.
  if(!sticker&&smileOverlay)return smileOverlay;
  int size=sticker?192:384;
  Color32[]pixels=new Color32[size*size];
  for(int y=0;y<size;y++)
   for(int x=0;x<size;x++){
    // Pixel centres map to −1…1. For example, with size 384, x = 0 gives u ≈ −0.997 and x = 383
    // gives u ≈ 0.997.
    float u=(x+.5f)*2f/size-1f,v=(y+.5f)*2f/size-1f,radius=Mathf.Sqrt(u*u+v*v);
    // Alpha stays 1 inside the face and falls to 0 between radius ≈0.986 and 0.995, which
    // anti-aliases the rim.
    float shade=Mathf.Clamp01((.995f-radius)*115f);
    // This is an ellipse test that is below 1 inside the eye. Taking |u| mirrors the eye centred
    // at (±0.31, 0.24) with half-widths 0.097 by 0.145.
    float eye=((Mathf.Abs(u)-.31f)/.097f)*((Mathf.Abs(u)-.31f)/.097f)+((v-.24f)/.145f)*((v-.24f)/.145f);
    // This is the distance from the parabola v = −0.4 + 0.92u². A pixel is ink when the distance
    // is under 0.056 and |u| is below 0.57.
    float mouth=Mathf.Abs(v+.4f-.92f*u*u);
    // The face gets brighter toward the upper centre, where radius − 0.4v is smaller.
    float glint=.56f+.44f*Mathf.InverseLerp(.96f,-.4f,radius-v*.4f);
    Color color=new Color(1,.30f+.58f*glint,.045f+.17f*glint,shade);
    if(radius>.93f)color=new Color(.44f,.2f,.03f,shade);
    if(eye<1||Mathf.Abs(u)<.57f&&mouth<.056f)color=new Color(.11f,.062f,.022f,shade);
    if(sticker){
     // Sticker pixels are opaque, so the shade alpha is overridden.
     if(radius>.95f)color=new Color(.89f,.81f,.63f,1);      // Paper edge around the print.
     else if(radius>.92f)color=new Color(.51f,.27f,.045f,1); // Dark amber die cut around the artwork.
     // The lower corner of the paper is torn off.
     if(radius>.8f&&u-v>1.13f)color=new Color(.98f,.9f,.72f,1);
     color.a=1;
    }
    pixels[y*size+x]=color;
   }
  Texture2D texture=new Texture2D(size,size,TextureFormat.RGBA32,false){name=sticker?"Smile Cannon paper print":"Smile Cannon visor",filterMode=FilterMode.Bilinear,wrapMode=TextureWrapMode.Clamp};
  // Apply with makeNoLongerReadable frees the CPU copy of the pixels once they are uploaded.
  texture.SetPixels32(pixels);texture.Apply(false,true);
  if(!sticker)smileOverlay=texture;
  return texture;
 }
 bool TryGetSmileOverlay(out Rect rect,out float opacity){
  rect=default;opacity=0;PlayerControllerB local=LocalPlayer;
  if(!net||!round||!local||local.isPlayerDead||InUseMenu(local)||
   !playerSmiles.TryGetValue(local.actualClientId,out SmileFace face))return false;
  // The tint fades over the final 0.32 s of the face. For example, 0.16 s remaining gives opacity
  // 0.5.
  opacity=Mathf.Clamp01((float)(face.Until-net.ServerTime.Time)/.32f);
  // The square is at least 72% of the screen width and is centred, so it can overflow the screen
  // vertically.
  float size=Mathf.Max(Screen.height*1.25f,Screen.width*.72f);
  rect=new Rect((Screen.width-size)/2,(Screen.height-size)/2,size,size);
  return opacity>0;
 }
 void DrawSmileOverlay(){
  // Drawing only on Repaint stops the textures from being drawn again for layout and input events.
  if(Event.current.type!=EventType.Repaint||!TryGetSmileOverlay(out Rect rect,out float opacity))return;
  Color old=GUI.color;int depth=GUI.depth;
  GUI.depth=-100;
  GUI.color=new Color(1,.64f,.11f,opacity*.16f);
  GUI.DrawTexture(new Rect(0,0,Screen.width,Screen.height),Texture2D.whiteTexture);
  // The previous GUI colour and depth are restored so later OnGUI drawing is unaffected.
  GUI.color=new Color(1,1,1,opacity);GUI.DrawTexture(rect,SmileOverlayTexture());GUI.color=old;GUI.depth=depth;
 }
 void FollowSmileFace(SmileFace face,EnemyAI enemy,PlayerControllerB player){
  if(!face.Visual)BuildSmileSticker(face,enemy,player);
  if(!face.Visual.gameObject.activeSelf)face.Visual.gameObject.SetActive(true);
  // This hides the sticker from the local player's own first-person camera but keeps it visible in
  // other views.
  face.Renderer.forceRenderingOff=player&&player==LocalPlayer&&round.activeCamera==player.gameplayCamera;
 }
 void BuildSmileSticker(SmileFace face,EnemyAI enemy,PlayerControllerB player){
  Transform bone;Vector3 center,normal;float span;Renderer[] renderers;bool hoarder=enemy is HoarderBugAI;
  if(player){
   SkinnedMeshRenderer skin=player.thisPlayerModel;
   // This looks for the "spine.004" bone first, then the global head, then the player root.
   bone=skin?System.Linq.Enumerable.FirstOrDefault(skin.bones,b=>b&&b.name=="spine.004"):null;
   if(!bone)bone=player.playerGlobalHead?player.playerGlobalHead:player.transform;
   Transform body=player.thisPlayerBody?player.thisPlayerBody:player.transform;
   // When the anchor falls back to the root, a fixed height of 2.32 above the body stands in for
   // the head.
   center=bone==player.transform?body.position+Vector3.up*2.32f:bone.position+Vector3.up*.24f;
   normal=body.forward;span=.30f;
   var playerRenderers=player.playerGlobalHead?player.playerGlobalHead.GetComponentsInChildren<Renderer>(true):new Renderer[0];
   // The skinned body is added to the head renderers, and Distinct drops it if it is already
   // there.
   renderers=playerRenderers.Append(skin).Distinct().ToArray();
  }else{
   Transform body=enemy.transform;renderers=enemy.GetComponentsInChildren<Renderer>();
   // Prefer a skinned head bone, then the enemy's own eye marker.
   Transform eye=enemy.eye&&enemy.eye!=body&&enemy.eye.IsChildOf(body)?enemy.eye:null;
   Transform head=renderers.OfType<SkinnedMeshRenderer>().SelectMany(skin=>skin.bones).FirstOrDefault(b=>b&&b.IsChildOf(body)&&string.Equals(b.name,"Head",System.StringComparison.OrdinalIgnoreCase));
   bone=head?head:eye?eye:body;
   // legacyAim applies only when no head or eye bone exists and the face carries a body-space
   // point and facing.
   bool bodyForward=bone!=body,legacyAim=!bodyForward&&face.LocalFacing.sqrMagnitude>.1f;
   center=bodyForward?(eye?eye.position:bone.position):
    legacyAim?body.TransformPoint(face.LocalPoint):body.position+Vector3.up*.9f;
   normal=legacyAim?body.TransformDirection(face.LocalFacing):body.forward;
   span=bodyForward?HeadStickerDiameter(enemy):MonsterStickerDiameter(enemy,center,normal);
   // Hoarding bugs use a fixed point in body space in place of the bone position.
   if(hoarder)center=body.TransformPoint(new Vector3(0,4.32f,2.92f));
  }
  // The up vector falls back to the bone's forward when the normal is within about 18° of
  // vertical, and to world right if the result is still nearly parallel.
  Vector3 up=Mathf.Abs(Vector3.Dot(normal.normalized,Vector3.up))<.95f?Vector3.up:bone.forward;
  if(Vector3.Cross(up,normal).sqrMagnitude<.01f)up=Vector3.right;
  Quaternion rotation=Quaternion.LookRotation(normal,up);
  Mesh mesh=ProjectSticker(SmileSurface(renderers,center,rotation,span,player),span,player,hoarder);
  if(!smileStickerMaterial){
   smileStickerMaterial=Finish(Color.white,true);
   // The texture is bound to _UnlitColorMap when the shader has it, otherwise to _MainTex.
   smileStickerMaterial.SetTexture(smileStickerMaterial.HasProperty("_UnlitColorMap")?"_UnlitColorMap":"_MainTex",SmileOverlayTexture(true));
  }
  Transform visual=Part("Smile Cannon sticker",null,mesh,smileStickerMaterial,Vector3.zero,Vector3.one);
  // Parenting with worldPositionStays keeps the placement just set while making the sticker follow
  // the bone's animation.
  visual.SetPositionAndRotation(center,rotation);visual.SetParent(bone,true);
  face.Visual=visual;face.Mesh=mesh;face.Renderer=visual.GetComponent<MeshRenderer>();
  face.Renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;face.Renderer.receiveShadows=false;
 }
 static float HeadStickerDiameter(EnemyAI enemy)=>enemy switch{
  HoarderBugAI=>.49f,PufferAI=>.55f,CrawlerAI=>.56f,FlowermanAI=>.43f,
  SpringManAI=>.51f,MaskedPlayerEnemy=>.34f,_=>.6f
 };
 static float MonsterStickerDiameter(EnemyAI enemy,Vector3 point,Vector3 normal){
  // This picks the enabled hit collider whose bounds lie nearest the sticker centre.
  var hitbox=System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(
   System.Linq.Enumerable.Select(enemy.GetComponentsInChildren<EnemyAICollisionDetect>(),hit=>hit.GetComponent<Collider>()),
   box=>box&&box.enabled),box=>box.bounds.SqrDistance(point)).FirstOrDefault();
  if(!hitbox)return .88f;
  // ear is the horizontal direction across the face. For a normal of (0,0,1), ear is (1,0,0) and
  // the width equals bounds size.x.
  Bounds b=hitbox.bounds;Vector3 ear=Vector3.Cross(Vector3.up,normal).normalized;
  float widthAcrossHead=Mathf.Abs(ear.x)*b.size.x+Mathf.Abs(ear.z)*b.size.z;
  // For example, a 1×2×1 box gives max(1.1, 0.63) = 1.1, which lies within the 0.62–1.75 clamp.
  return Mathf.Clamp(Mathf.Max(b.size.y*.55f,widthAcrossHead*.63f),.62f,1.75f);
 }
 static List<StickerTriangle> SmileSurface(Renderer[] renderers,Vector3 point,Quaternion rotation,float diameter,bool player){
  var surface=new List<StickerTriangle>();Quaternion inverse=Quaternion.Inverse(rotation);
  // radius bounds the sticker's extent in x and y, and max bounds depth along the normal. Players
  // use a thin 0.48 slab.
  float radius=diameter*.5f,max=player?.48f:Mathf.Max(.92f,diameter*.67f);Mesh bakedMesh=null;
  foreach(Renderer renderer in renderers){
   if(!renderer)continue;
   // Players keep all their renderers, including disabled ones. Enemies skip disabled renderers
   // and those whose bounds lie beyond radius+max.
   if(!player&&(!renderer.enabled||renderer.bounds.SqrDistance(point)>(radius+max)*(radius+max)))continue;
   Mesh mesh;
   if(renderer is SkinnedMeshRenderer skin&&skin.sharedMesh){
    // One baked mesh is reused for every skinned renderer, which is possible because its vertices
    // are copied into triangles before the next bake.
    if(!bakedMesh)bakedMesh=new Mesh();skin.BakeMesh(bakedMesh);mesh=bakedMesh;
   }else mesh=renderer.TryGetComponent(out MeshFilter filter)?filter.sharedMesh:null;
   // Meshes that are not readable cannot return vertices, so they are skipped.
   if(!mesh||!mesh.isReadable)continue;
   Vector3[] v=mesh.vertices;int[] indices=mesh.triangles;var t=renderer.transform;
   // Each vertex is moved into sticker space, with x and y across the sticker and z along the
   // normal from the centre.
   for(int i=0;i<v.Length;i++)v[i]=inverse*(t.TransformPoint(v[i])-point);
   for(int i=0;i+2<indices.Length;i+=3){
    Vector3 a=v[indices[i]],b=v[indices[i+1]],c=v[indices[i+2]];
    // This is an axis-aligned reject: a triangle is dropped when it lies wholly outside the radius
    // square or the ±max depth slab.
    if(Mathf.Min(a.x,Mathf.Min(b.x,c.x))>radius||Mathf.Max(a.x,Mathf.Max(b.x,c.x))<-radius||
     Mathf.Min(a.y,Mathf.Min(b.y,c.y))>radius||Mathf.Max(a.y,Mathf.Max(b.y,c.y))<-radius||
     Mathf.Min(a.z,Mathf.Min(b.z,c.z))>max||Mathf.Max(a.z,Mathf.Max(b.z,c.z))<-max)continue;
    // Triangles that are edge-on in xy have no projected area and are skipped. The inverse of the
    // signed area is stored so both windings work in StickerDepth.
    float area=CrossXY(b-a,c-a);if(Mathf.Abs(area)>1e-6f)surface.Add(new StickerTriangle{A=a,B=b,C=c,InverseArea=1/area});
   }
  }
  if(bakedMesh)Object.Destroy(bakedMesh);
  return surface;
 }
 static float CrossXY(Vector3 a,Vector3 b)=>a.x*b.y-a.y*b.x;
 static float StickerDepth(List<StickerTriangle>triangles,Vector3 point,float fallback){
  float best=float.NegativeInfinity;
  foreach(var triangle in triangles){
   // Barycentric weights in xy. For A(0,0), B(1,0), C(0,1) and a point at (0.25,0.25), this gives
   // v = w = 0.25.
   var a=triangle;Vector3 ab=a.B-a.A,ac=a.C-a.A,ap=point-a.A;float v=CrossXY(ap,ac)*a.InverseArea,w=CrossXY(ab,ap)*a.InverseArea;
   // The largest z among the triangles covering the point is kept, so the sticker sits on the
   // outermost layer toward the viewer.
   if(v<0||w<0||v+w>1)continue;best=Mathf.Max(best,a.A.z+v*ab.z+w*ac.z);
  }return float.IsNegativeInfinity(best)?fallback:best;
 }
 static Mesh ProjectSticker(List<StickerTriangle>surface,float diameter,bool player,bool insectFace){
  float lift=player?.021f:.038f,depth=StickerDepth(surface,Vector3.zero,player?.18f:insectFace?0:.20f);
  if(!player){
   // Sample around the centre and keep the second-highest depth so a single
   // gap in the surface cannot sink the sticker.
   float sample=diameter*.14f;
   float[]z={depth,StickerDepth(surface,Vector3.left*sample,depth),StickerDepth(surface,Vector3.right*sample,depth),StickerDepth(surface,Vector3.up*sample,depth),StickerDepth(surface,Vector3.down*sample,depth)};
   // After the ascending sort, z[3] is the second highest of the five samples.
   System.Array.Sort(z);depth=z[3];
  }
  if(insectFace)depth=Mathf.Max(depth,.025f);
  // The mesh holds the centre vertex plus 6 rings of 30 vertices, 181 in all. Every vertex is
  // offset by lift to avoid z-fighting.
  var vertices=new List<Vector3>{Vector3.forward*(depth+lift)};
  var uv=new List<Vector2>{Vector2.one*.5f};var triangles=new List<int>();
  const int rings=6,segments=30;
  for(int ring=0;ring<rings;ring++){
   float scale=(ring+1f)/rings;
   for(int segment=0;segment<segments;segment++){
    float angle=segment*Mathf.PI*2/segments;
    Vector2 outline=new Vector2(Mathf.Cos(angle),Mathf.Sin(angle))*scale;
    Vector3 point=outline*(diameter*.5f);
    // Where nothing lies under a point, the fallback curves the rim back by an amount that grows
    // with the square of the ring scale.
    float raw=StickerDepth(surface,point,depth-scale*scale*diameter*.17f);
    // For players, a rim point can sit at most 0.029·scale² below the centre depth. For enemies,
    // it stays within diameter·0.13 of the centre depth, with the lower bound scaled by scale².
    point.z=(player?Mathf.Max(raw,depth-scale*scale*.029f):Mathf.Clamp(raw,depth-scale*scale*diameter*.13f,depth+diameter*.13f))+lift;
    // first is the next vertex on the same ring, wrapping at the seam. For example, ring 0 segment
    // 29 gives current = 30 and first = 1.
    int first=1+ring*segments+(segment+1)%segments,current=vertices.Count;
    vertices.Add(point);uv.Add(Vector2.one*.5f+outline*.499f);
    // Ring 0 fans to the centre. Later rings add a quad between the previous ring, one segment
    // back, and this ring.
    if(ring==0)triangles.AddRange(new[]{0,current,first});
    else triangles.AddRange(new[]{current-segments,current,first,current-segments,first,first-segments});
   }
  }
  Mesh mesh=new Mesh{name="Projected paper sticker"};mesh.SetVertices(vertices);mesh.SetUVs(0,uv);mesh.SetTriangles(triangles,0);mesh.RecalculateNormals();return mesh;
 }
}

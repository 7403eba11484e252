/*
 * Adds the field gear and fireball wand behaviour to the plugin: it ticks and tears down bridges,
 * hazard clamps and decoys, sends their current state to one client, and builds every gear model
 * out of primitive parts. It also loads or synthesizes the wand sounds. Each frame, Update binds
 * the session and its message handlers, then runs the gear, local charge, host and visual ticks in
 * that order. Wand input moves from OnWandInput to a Start message. TickLocalCharge then either
 * cancels or sends Fire with the camera's forward vector once the charge time has passed. On the
 * host, every input goes through AcceptInput, whether it comes from its own player or from
 * ReceiveInput.
 */
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Dissonance;
using System;
using System.IO;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
#pragma warning disable CS0618

namespace PrzedmiotyKompanii;

public sealed partial class CompanyItemsPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Casts straight down from `above` metres over the reference point for a distance of
    /// above+below, ignoring triggers. It accepts only surfaces whose normal has y ≥ .72, which
    /// means tilted under about 44° from flat, so walls and steep slopes return false.
    /// </summary>
    private bool TryFieldFloor(Vector3 reference, float above, float below, out RaycastHit hit) =>
        Physics.Raycast(reference + Vector3.up * above, Vector3.down, out hit, above + below, FieldGeometryMask, QueryTriggerInteraction.Ignore) &&
        hit.normal.y >= .72f;

    /// <summary>
    /// Creates an empty object with no mesh. When solid is set, the object goes on the "Room"
    /// layer. NameToLayer returns -1 if that layer does not exist, and in that case the default
    /// layer is kept.
    /// </summary>
    private Transform CreateFieldModel(string name, Vector3 position, Quaternion rotation, bool solid = false)
    {
        GameObject part = new GameObject(name);
        int room = solid ? LayerMask.NameToLayer("Room") : -1;
        if (room >= 0) part.layer = room;
        part.transform.SetPositionAndRotation(position, rotation);
        return part.transform;
    }

    /// <summary>
    /// The preview updates even in the ship phase. The sum check means that leftover gear causes
    /// one reset, not a reset every frame. Timings use the network's server time so the host and
    /// clients measure elapsed time the same way.
    /// </summary>
    private void TickFieldGear()
    {
        UpdateBridgePreview();
        if (round.inShipPhase)
        {
            if (bridges.Count + hazardClamps.Count + employees.Count > 0) ResetFieldGear();
            return;
        }
        double now = net.ServerTime.Time;
        TickBridges(now);
        TickHazardClamps();
        TickEmployeeVisuals(now);
    }

    private void ResetFieldGear()
    {
        ClearBridgePreview();
        foreach (Bridge bridge in bridges.Values)
            if (bridge.Root)
            {
                // Destroy only takes effect at the end of the frame, so the deck is disabled first
                // to stop it acting for the rest of this frame.
                bridge.Deck.enabled = false;
                Destroy(bridge.Root.gameObject);
            }
        bridges.Clear();
        foreach (var p in hazardClamps.Values) if (p.Model) Destroy(p.Model.gameObject);
        hazardClamps.Clear();
        ResetEmployees();
    }

    /// <summary>
    /// Replays current gear to a single client and sends nothing in the ship phase, when the gear
    /// is cleared anyway. For example, a bridge started 0.4 s ago is sent with 400 ms of elapsed
    /// drop time, while one started long ago is capped at BridgeDropSeconds.
    /// </summary>
    private void SendFieldGearSnapshot(ulong client)
    {
        if (round.inShipPhase) return;
        double now = net.ServerTime.Time;
        foreach (var pair in bridges)
        {
            Bridge b = pair.Value;
            int durationMs = Mathf.RoundToInt(Mathf.Clamp((float)(now - b.Started), 0f, BridgeDropSeconds) * 1000f);
            SendGearEvent(client, GearEvent.BridgePlaced, pair.Key, 0, durationMs, 0, b.Start, b.End);
        }
        foreach (var pair in hazardClamps)
        {
            HazardClamp p = pair.Value;
            // Sends the mine flag as 1 or 0, and the extra argument is always 1 for clamps.
            SendGearEvent(client, GearEvent.HazardClamped, pair.Key, 0, p.Mine ? 1 : 0, 1, p.Point, p.Normal);
        }
        foreach (var pair in employees)
        {
            Employee employee = pair.Value;
            // A decoy started 3.25 s ago is sent as 3250 ms. Decoys that are 14 s or older are not
            // sent at all.
            int age = Mathf.RoundToInt((float)(now - employee.Started) * 1000f);
            if (age < 14000f)
                SendGearEvent(client, GearEvent.DecoyPlaced, pair.Key, 0, age, employee.Outside ? 1 : 0, employee.Point, employee.Facing);
        }
    }

    /// <summary>
    /// Builds the field materials lazily, after the shared gear art. fieldOlive marks whether they
    /// are ready, so they are made once and rebuilt only if that material is gone.
    /// </summary>
    private void PrepareFieldArt()
    {
        PrepareGearArt();
        if (fieldOlive) return;
        fieldOlive = WornFinish(new Color32(76, 87, 58, 255), new Color32(154, 158, 115, 255), 171);
        fieldOrange = WornFinish(new Color32(187, 88, 41, 255), new Color32(246, 162, 86, 255), 172);
        fieldRed = Finish(new Color(.85f, .2f, .115f), true);
        fieldLamp = Finish(new Color(.98f, .72f, .24f), true);
    }

    /// <summary>
    /// Caches one label material per gear kind, so each label is loaded and converted only on first
    /// use.
    /// </summary>
    private Material FieldLabel(Gear kind)
    {
        if (!fieldLabels.TryGetValue(kind, out Material label))
            fieldLabels.Add(kind, label = GearLabelMaterial(LoadGearLabel(kind)));
        return label;
    }

    /// <summary>
    /// Builds the folded case under root and returns its main body. The readout has 14 segment
    /// bars, forming two digits of seven bars each. When gear is given, the knob and bars are
    /// stored on it so the dial can be redrawn later; the fixed anchor copy passes null.
    /// </summary>
    private Transform BridgeCaseModel(Transform root, Material label, CrewGear gear, int meters)
    {
        PrepareFieldArt();
        Transform folded = Part("Pressed bridge case", root, gearBox, fieldOlive, Vector3.zero,
                                new Vector3(.47f, .184f, .315f));
        Part("Case seal", root, gearBox, gearRubber, Vector3.up*.048f, new Vector3(.482f,.014f,.323f));
        Part("Case lid", root, gearBox, fieldOlive, Vector3.up*.074f, new Vector3(.466f,.047f,.31f));
        Panel(root, "Bridge identification plate", label, new Vector3(-.097f,.1f,.004f), .22f, .11f);
        Transform knob = GearModelGroup(root, "Bridge length dial");
        knob.localPosition = new Vector3(.114f,.112f,.039f);
        Cylinder(knob, "Grip", gearRubber, Vector3.zero, .105f, .033f, false);
        Cylinder(knob, "Dial cap", gearMetal, Vector3.up*.019f, .092f, .012f, false);
        Part("Dial pointer", knob, gearBox, gearYellow, new Vector3(0,.026f,.029f),new Vector3(.012f,.004f,.036f));
        Part("Readout bezel", root, gearBox, gearRubber, new Vector3(.114f,.103f,-.076f),new Vector3(.108f,.014f,.053f));
        GameObject[] digits = new GameObject[14];
        for (int line=0; line<2; line++)
        {
            // The two digits sit .043 apart, centred on x = .114: the first at .0925 and the
            // second at .1355.
            float x = .114f+(line-.5f)*.043f;
            for (int c=0;c<7;c++)
            {
                // Bars c = 0 to 2 are horizontal, placed at top, middle and bottom (+.018, 0,
                // −.018). Bars 3 to 6 are vertical: even c is on the +x side and odd c on the −x
                // side, with bars 3 and 4 upper and 5 and 6 lower. Bit c of a BridgeDigitMasks
                // entry lights bar c.
                bool top=c<3;
                float bendX = top ? 0 : c%2==0 ? .014f : -.014f;
                float bendY = top ? (1-c)*.018f : c<5 ? .009f : -.009f;
                digits[line*7+c]=Part("Length readout segment",root,gearBox,fieldLamp,
                    new Vector3(x+bendX,.112f,-.076f+bendY),
                    top?new Vector3(.022f,.003f,.004f):new Vector3(.004f,.003f,.013f)).gameObject;
            }
        }
        SetBridgeDialDisplay(knob, digits, meters);
        if (gear) { gear.BridgeKnob = knob; gear.BridgeDigits = digits; }
        Part("Carry handle", root, gearBox, gearRubber, new Vector3(0,.041f,-.169f),
             new Vector3(.157f,.038f,.038f));
        for (int side=-1; side<=1; side+=2)
        {
            Part("Hinge mount", root, gearBox, gearMetal, new Vector3(side*.167f,.015f,.154f),
                 new Vector3(.078f,.074f,.042f));
            Part("Folded latch", root, gearBox, gearYellow, new Vector3(side*.151f,.053f,-.157f),
                 new Vector3(.04f,.065f,.026f));
            Part("Compression skid", root, gearBox, gearRubber, new Vector3(side*.156f,-.103f,0),
                 new Vector3(.079f,.027f,.282f));
        }
        return folded;
    }

    /// <summary>
    /// The knob turns through −140° to 140° as meters goes from MinimumBridgeMeters to
    /// MaximumBridgeMeters, and values outside that range are clamped. For example, 2 m puts the
    /// knob at −140°. The second digit shows meters % 10. The first shows meters / 10 and stays
    /// blank (mask 0) below 10. meters must be non-negative and must keep both indexes inside
    /// BridgeDigitMasks.
    /// </summary>
    internal static void SetBridgeDialDisplay(Transform knob, GameObject[] digits, int meters)
    {
        knob.localRotation=Quaternion.Euler(0f,Mathf.Lerp(-140f,140f,
            Mathf.InverseLerp(MinimumBridgeMeters,MaximumBridgeMeters,meters)),0f);
        for (int i=0;i<digits.Length;i++)
        {
            int segments=i>=7 ? BridgeDigitMasks[meters%10] :
                meters>=10 ? BridgeDigitMasks[meters/10] : 0;
            digits[i].SetActive((segments&(1<<(i%7)))!=0);
        }
    }

    /// <summary>
    /// Builds a fixed copy of the case behind the hinge, passing null gear, so its dial is set once
    /// and never tracked.
    /// </summary>
    private void BuildBridgeAnchor(Transform root, int meters)
    {
        Transform folded=GearModelGroup(root,"Fixed bridge case");
        folded.localPosition=new Vector3(0,.045f,-.165f);
        BridgeCaseModel(folded, FieldLabel(Gear.PocketBridge), null, meters);
        Part("Anchor sole plate", root, gearBox, gearMetal, new Vector3(0,-.035f,-.12f), new Vector3(.96f,.075f,.34f));
        // The axle's z scale is BridgeWidth, and the 90° turn about Y lays that axis along the
        // anchor's x.
        Part("Hinge axle", root, gearTube, gearSilver, Vector3.zero, new Vector3(.115f,.115f,BridgeWidth))
            .localRotation=Quaternion.Euler(0,90,0);
        for(int side=-1;side<=1;side+=2)
        {
            Part("Axle bearing", root, gearBox, fieldOlive, new Vector3(side*.43f,.024f,-.088f), new Vector3(.12f,.118f,.2f));
            Part("Anchor marker", root, gearBox, fieldLamp, new Vector3(side*.43f,.091f,-.105f), new Vector3(.065f,.012f,.085f));
        }
    }

    /// <summary>
    /// Every part runs along the hinge's +z from 0 to length, so rotating the hinge swings the
    /// whole deck.
    /// </summary>
    private void BuildBridgeDeck(Transform hinge, float length)
    {
        for(int side=-1;side<=1;side+=2)
        {
            Part("Structural edge rail", hinge, gearBox, fieldOlive, new Vector3(side*.485f,.004f,length*.5f), new Vector3(.08f,.136f,length));
            Part("Continuous safety stripe", hinge, gearBox, gearYellow, new Vector3(side*.484f,.073f,length*.5f), new Vector3(.041f,.009f,length-.15f));
            Part("Lower structural brace", hinge, gearBox, gearMetal, new Vector3(side*.233f,-.058f,length*.5f), new Vector3(.065f,.045f,length-.13f));
        }
        // For example, length 4 gives ceil(29.6) = 30 treads. Each has a pitch of .133 and a depth
        // of .117, leaving .016 gaps. Past 70 treads, which is about 9.45 m, the count stops
        // growing and the treads stretch instead.
        int boards = Mathf.Min(70, Mathf.CeilToInt(length/.135f));
        float pitch = length/boards;
        for(int i=0;i<boards;i++)
            Part("Perforated anti-slip tread", hinge, gearBox, i%4==0 ? gearSilver : gearMetal,new Vector3(0,.027f,(i+.5f)*pitch),new Vector3(.91f,.066f,pitch-.016f));
        Part("Landing shoe", hinge, gearBox, gearYellow, new Vector3(0,.028f,length-.092f), new Vector3(1.04f,.064f,.184f));
        // Seven caution marks spread evenly across the landing shoe, from x = −.411 to .411.
        for(int i=-3;i<=3;i++)
            Part("Landing caution mark", hinge, gearBox, gearRubber, new Vector3(i*.137f,.063f,length-.092f), new Vector3(.057f,.007f,.171f)).localRotation=Quaternion.Euler(0,29f,0);
    }

    /// <summary>
    /// Returns the insulated block, while the plate, window and jaws hang from root itself.
    /// </summary>
    private Transform FuseClampModel(Transform root, Material label)
    {
        PrepareFieldArt();
        Transform root_plate = Part("Insulated lockout block", root, gearBox, fieldOrange, new Vector3(0,0,-.043f), new Vector3(.186f,.089f,.116f));
        Panel(root, "Lockout plate", label, new Vector3(0,.046f,-.043f), .173f, .1f);
        Part("Terminal window", root, gearBox, gearRubber, new Vector3(0,0,.015f), new Vector3(.131f,.058f,.045f));
        for (int side=-1;side<=1;side+=2)
        {
            Part("Clamping jaw", root, gearBox, gearMetal,new Vector3(side*.076f,-.01f,.056f),new Vector3(.037f,.055f,.104f));
            Part("Conducting tip", root, gearBox, gearSilver,new Vector3(side*.059f,-.01f,.09f),new Vector3(.055f,.047f,.032f));
            Part("Jaw rivet", root, sphere, gearSilver,new Vector3(side*.075f,.037f,.043f), Vector3.one*.019f);
        }
        return root_plate;
    }

    /// <summary>
    /// Unlike the bridge case, gear must not be null here, because the pull tab group is stored in
    /// gear.LiveContents. That lets it be handled apart from the canister body.
    /// </summary>
    private Transform DecoyCanisterModel(Transform root, Material label, CrewGear gear)
    {
        PrepareFieldArt();
        Transform canister=Cylinder(root,"Pressurised employee canister",fieldOrange,Vector3.down*.012f,.153f,.16f,false);
        Cylinder(root,"Canister foot",gearMetal,Vector3.down*.087f,.164f,.027f,false);
        Cylinder(root,"Inflation valve collar",gearSilver,Vector3.up*.065f,.142f,.028f,false);
        Cylinder(root,"Valve",gearMetal,Vector3.up*.084f,.058f,.034f,false);
        gear.LiveContents=GearModelGroup(root,"Pull tab and cap");
        Cylinder(gear.LiveContents,"Yellow valve guard",gearYellow,Vector3.up*.092f,.103f,.024f,false);
        Cylinder(gear.LiveContents,"Pull ring",gearSilver,new Vector3(.029f,.102f,.011f),.06f,.016f,true);
        Part("Canister paper label", root, gearQuad, label, new Vector3(0,-.014f,.073f), new Vector3(.128f,.084f,1))
            .localRotation=Quaternion.Euler(0,180,0);
        return canister;
    }

    /// <summary>
    /// Builds a standing figure about 1.9 m tall on its stand. It returns the body group and hands
    /// back both shoulder pivots, so the caller can animate the arms separately.
    /// </summary>
    private Transform BuildInflatableEmployee(Transform root, out Transform left, out Transform right)
    {
        Cylinder(root,"Inflatable weighted stand",gearRubber,Vector3.up*.035f,.46f,.07f,false);
        Transform body=GearModelGroup(root,"Orange inflatable uniform");
        Part("Weighted waist", body, sphere, fieldOrange, new Vector3(0,.83f,0), new Vector3(.48f,.52f,.31f));
        Part("Inflatable torso", body, sphere, fieldOrange, new Vector3(0,1.13f,0), new Vector3(.59f,.7f,.36f));
        Part("Plastic dome", body, sphere, gearYellow, new Vector3(0,1.68f,0), new Vector3(.38f,.43f,.36f));
        Part("Printed face panel", body, sphere, gearPaper, new Vector3(0,1.67f,.14f), new Vector3(.3f,.3f,.12f));
        Part("Painted collar", body, sphere, gearRubber, new Vector3(0,1.465f,0), new Vector3(.36f,.105f,.32f));
        Part("Employee badge", body, gearBox, gearPaper, new Vector3(.115f,1.17f,.168f), new Vector3(.1f,.07f,.022f));
        Part("Air horn grille", body, gearBox, gearRubber, new Vector3(0,.98f,.163f), new Vector3(.126f,.065f,.03f));
        for(int side=-1;side<=1;side+=2)
        {
            Part("Printed eye", body, sphere, gearRubber, new Vector3(.064f*side,1.718f,.191f), new Vector3(.039f,.065f,.022f));
            Part("Balloon leg", body, sphere, fieldOrange, new Vector3(side*.119f,.42f,0), new Vector3(.232f,.77f,.26f));
            Part("Printed boot", body, sphere, gearRubber, new Vector3(side*.119f,.125f,.052f), new Vector3(.24f,.15f,.3f));
        }
        // Nine grin beads at x = i·.018 curve upward by 6x² and move back by 1.3x². For example,
        // the end bead at x = .072 sits at y ≈ 1.639 and z ≈ .188.
        for(int i=-4;i<=4;i++)
        { float x=i*.018f; Part("Printed grin", body, sphere, gearRubber, new Vector3(x,1.608f+x*x*6f,.195f-x*x*1.3f), new Vector3(.027f,.026f,.018f)); }
        left=BuildInflatableArm(body,-1); right=BuildInflatableArm(body,1);
        return body;
    }

    /// <summary>
    /// The pivot sits at the shoulder and every sleeve part hangs down along −y, so rotating the
    /// pivot swings the whole arm.
    /// </summary>
    private Transform BuildInflatableArm(Transform body,int side)
    {
        Transform pivot=GearModelGroup(body,"Waving sleeve");
        pivot.localPosition=new Vector3(side*.25f,1.34f,-.01f);
        Part("Balloon sleeve", pivot, sphere, fieldOrange, Vector3.down*.259f, new Vector3(.2f,.64f,.19f));
        Part("Printed wrist stripe", pivot, sphere, gearPaper, Vector3.down*.462f, new Vector3(.161f,.092f,.159f));
        Part("Balloon mitten", pivot, sphere, gearRubber, Vector3.down*.549f, new Vector3(.167f,.201f,.132f));
        return pivot;
    }

    /// <summary>
    /// A user WAV in the config folder takes priority for the charge sound. If reading it throws, a
    /// warning is logged and the synthesized charge sound is used instead. The other three clips
    /// are always synthesized.
    /// </summary>
    private void LoadSounds()
    {
        string file=Path.Combine(Paths.ConfigPath,"PrzedmiotyKompanii","I_CAST_FIREBALL.wav");
        if(File.Exists(file)) try{chargeSound=ReadWav(file);}catch(Exception error){Logger.LogWarning("Could not load I_CAST_FIREBALL.wav. "+error.Message);}
        if(!chargeSound) chargeSound=Synth("Narastanie zaklęcia",5,(t,p,n)=>{float a=Mathf.Sin(6.283f*(62*t+18*t*t)),b=Mathf.Sin(6.283f*(164*t+13*t*t))*Mathf.Sin(6.283f*(2*t+t*t));return(a*.18f+b*.1f+n*.015f)*Mathf.Sin(p*3.1415927f)*(.2f+.8f*p);});
        launchSound=Synth("Wystrzał Fireballa",.32f,(t,p,n)=>(n*(.34f-.16f*p)+.11f*Mathf.Sin(6.283f*(155*t-110*t*t)))*Mathf.Sin(p*3.1415927f)*(1-p));
        burstSound=Synth("Wybuch Fireballa",.72f,(t,p,n)=>(n*.32f+.43f*Mathf.Sin(6.283f*(75*t-30*t*t)))*Mathf.Min(1,t*170)*Mathf.Pow(1-p,3));
        shatterSound=Synth("Trzask kostura",.33f,(t,p,n)=>(n*.4f+.13f*Mathf.Sin(6.283f*t*1470))*Mathf.Exp(-16*t)*Mathf.Min(1,570*t));
    }

    /// <summary>
    /// Renders a mono clip at 22050 Hz, so a 5 s clip has 110250 samples. The callback gets the
    /// time in seconds, the progress from 0 to 1, and noise in [−1, 1). The fixed seed 210 makes
    /// the noise identical on every run.
    /// </summary>
    private static AudioClip Synth(string title,float length,Func<float,float,float,float> sample)
    {float[] data=new float[Mathf.CeilToInt(length*22050)];System.Random r=new System.Random(210);for(int i=0;i<data.Length;i++)data[i]=sample(i/22050f,(float)i/data.Length,(float)(2*r.NextDouble()-1));var clip=AudioClip.Create(title,data.Length,1,22050,false);clip.SetData(data,0);return clip;}

    /// <summary>
    /// Accepts only 16-bit PCM, mono or stereo, at 8000–96000 Hz, from files up to 16 MiB. Anything
    /// else throws InvalidDataException, and LoadSounds catches it.
    /// </summary>
    private static AudioClip ReadWav(string file)
    {
        using var reader=new BinaryReader(File.OpenRead(file));
        if(reader.BaseStream.Length>16777216||new string(reader.ReadChars(4))!="RIFF")throw new InvalidDataException("Expected a 16-bit PCM WAV file.");
        reader.ReadInt32();
        if(new string(reader.ReadChars(4))!="WAVE")throw new InvalidDataException("Invalid WAV file.");
        int rate=0,channels=0; byte[] pcm=null;
        while(reader.BaseStream.Position+8<=reader.BaseStream.Length)
        {
            string name=new string(reader.ReadChars(4));int size=reader.ReadInt32();long next=reader.BaseStream.Position+size;
            if(size<0||next>reader.BaseStream.Length)throw new InvalidDataException("Invalid WAV header.");
            if(name=="fmt "&&size>=16)
            {
                ushort format=reader.ReadUInt16();channels=reader.ReadUInt16();rate=reader.ReadInt32();reader.ReadInt32();reader.ReadUInt16();
                int bits=reader.ReadUInt16();
                if(format!=1||bits!=16||channels<1||channels>2||rate<8000||rate>96000)throw new InvalidDataException("Use 16-bit PCM WAV, mono or stereo.");
            }
            else if(name=="data")pcm=reader.ReadBytes(size);
            // Skips to the next chunk no matter how much of the current one was read, such as an
            // 18-byte fmt chunk. An odd-sized chunk is followed by one pad byte.
            reader.BaseStream.Position=next+(size&1);
        }
        if(pcm==null||rate==0||pcm.Length<2*channels||pcm.Length%(2*channels)!=0)throw new InvalidDataException("The WAV file contains no audio samples.");
        float[] samples=new float[pcm.Length/(2*channels)];
        // Channels are averaged into mono. A stereo frame of 16384 and −16384 gives .25 + (−.25) =
        // 0.
        for(int s=0;s<samples.Length;s++){int at=s*channels*2;for(int c=0;c<channels;c++)samples[s]+=BitConverter.ToInt16(pcm,at+2*c)/(32768f*channels);}
        AudioClip clip=AudioClip.Create("I CAST FIREBALL!",samples.Length,1,rate,false);clip.SetData(samples,0);return clip;
    }

    /// <summary>
    /// Fits the charge clip to duration so that it ends when the charge does. Pitch is clip length
    /// ÷ duration, clamped to 1–3. For a 5 s clip: a 2 s duration plays at pitch 2.5 from the
    /// start. A 1 s duration uses pitch 3 and starts at 2 s. An 8 s duration uses pitch 1 with a 3
    /// s delay. local makes the sound 2D. The added source stays on obj.
    /// </summary>
    private void PlayCharge(GameObject obj,float duration,bool local)
    {
        AudioSource s=obj.AddComponent<AudioSource>();s.clip=chargeSound;s.spatialBlend=local?0:1;s.rolloffMode=AudioRolloffMode.Linear;
        s.minDistance=1.8f;s.maxDistance=16;s.volume=.78f;s.pitch=Mathf.Clamp(chargeSound.length/duration,1,3);
        s.time=Mathf.Max(0,chargeSound.length-duration*s.pitch);float delay=duration-(chargeSound.length-s.time)/s.pitch;
        if(delay>.01f)s.PlayDelayed(delay);else s.Play();
    }

    /// <summary>
    /// Plays the clip from a temporary object, which is destroyed .15 s after the clip would end.
    /// </summary>
    private void PlayOneShot(AudioClip clip,Vector3 position,float volume,float range,float spatialBlend=1)
    {
        GameObject o=new GameObject(clip.name){transform={position=position}};
        AudioSource s=o.AddComponent<AudioSource>();s.spatialBlend=spatialBlend;s.rolloffMode=AudioRolloffMode.Linear;
        s.minDistance=2;s.maxDistance=range;s.PlayOneShot(clip,volume);Destroy(o,clip.length+.15f);
    }

    /// <summary>
    /// If no session is running, any previous state is cleared. A new manager or round object
    /// triggers a reset before it is adopted, so handlers and charges never carry over between
    /// sessions.
    /// </summary>
    private void Update()
    {
        NetworkManager manager=NetworkManager.Singleton;StartOfRound room=StartOfRound.Instance;
        if(!manager||!manager.IsListening||!room||!room.IsSpawned)
        {
            if(net is not null)ResetSession();return;
        }
        if(manager!=net||room!=round){ResetSession();net=manager;round=room;}
        BindMessages();TickGear();TickLocalCharge();if(net.IsServer)TickHost();UpdateVisuals();
    }

    /// <summary>
    /// Binds once per session. The server registers only InputMessage and clients only
    /// EffectMessage, but ResetSession unregisters both names.
    /// </summary>
    private void BindMessages()
    {
        if(messenger!=null||net.CustomMessagingManager==null)return;
        messenger=net.CustomMessagingManager;
        if(net.IsServer)messenger.RegisterNamedMessageHandler(InputMessage,ReceiveInput);
        else messenger.RegisterNamedMessageHandler(EffectMessage,ReceiveEffect);
        BindGear();
    }
    private void ResetSession()
    {
        if(messenger!=null){UnbindGear();messenger.UnregisterNamedMessageHandler(InputMessage);messenger.UnregisterNamedMessageHandler(EffectMessage);}
        messenger=null;net=null;round=null;localWand=null;localDuration=0;charges.Clear();shots.Clear();ResetGear();ClearVisuals();
    }

    /// <summary>
    /// A release cancels only the wand that is currently charging. A press is ignored if a charge
    /// is already running, if the item is not the local player's held wand, or if the ship is
    /// leaving. The request time starts a 2 s limit for the charge length to arrive.
    /// </summary>
    private void OnWandInput(GrabbableObject item,bool buttonDown)
    {
        if(!net||messenger==null)return;
        if(!buttonDown)
        {
            if(localWand==item)CancelLocal();return;
        }
        if(localWand||item!=HeldWand(LocalPlayer)||round.shipIsLeaving)return;
        localWand=item;localRequested=Time.unscaledTime;localDuration=0;
        SendInput(InputKind.Start,item.NetworkObjectId,Vector3.zero);
    }

    private void CancelLocal()
    {
        // Local state is cleared before the Cancel is sent. Cancel is sent only while the item
        // still exists.
        GrabbableObject item=localWand;localWand=null;localDuration=0;StopChargeEffect(net.LocalClientId);
        if(item)SendInput(InputKind.Cancel,item.NetworkObjectId,Vector3.zero);
    }

    /// <summary>
    /// The charge cancels on interruptions such as a dropped wand, the terminal, chat or the quick
    /// menu, or if localDuration is still 0 two seconds after the request. Once localDuration is
    /// set, Fire is sent when that much time has passed since localStart.
    /// </summary>
    private void TickLocalCharge()
    {
        if(!localWand)return;
        PlayerControllerB player=LocalPlayer;
        if(round.shipIsLeaving||HeldWand(player)!=localWand||player.disableInteract||player.inTerminalMenu||player.isTypingChat||
            (player.quickMenuManager&&player.quickMenuManager.isMenuOpen)||(localDuration==0&&Time.unscaledTime-localRequested>2))
        {CancelLocal();return;}
        if(localDuration==0||Time.unscaledTime-localStart<localDuration)return;
        // State is cleared before sending so that each charge fires only once.
        ulong item=localWand.NetworkObjectId;localWand=null;localDuration=0;
        SendInput(InputKind.Fire,item,player.gameplayCamera.transform.forward);
    }

    /// <summary>
    /// Returns the first spawned, controlled, living player owned by the client, or null if none
    /// matches, including when the player is dead.
    /// </summary>
    private PlayerControllerB PlayerByClient(ulong client)
    {
        foreach(PlayerControllerB player in round.allPlayerScripts)
            if(player&&player.IsSpawned&&player.OwnerClientId==client&&player.isPlayerControlled&&!player.isPlayerDead)return player;
        return null;
    }

    /// <summary>
    /// The host handles its own input directly under its own client id. Clients send 21 bytes to
    /// the server (client 0): 1 for the kind, 8 for the item id and 12 for the aim vector.
    /// </summary>
    private void SendInput(InputKind action,ulong item,Vector3 aim)
    {
        if(net.IsServer){AcceptInput(net.LocalClientId,action,item,aim);return;}
        using(FastBufferWriter writer=new FastBufferWriter(InputSize,Allocator.Temp))
        {
            byte kind=(byte)action;writer.WriteValueSafe(kind);writer.WriteValueSafe(item);writer.WriteValueSafe(aim);
            messenger.SendNamedMessage(InputMessage,0,writer);
        }
    }

    private void ReceiveInput(ulong sender,FastBufferReader packet)
    {
        // Drops any packet that is not exactly InputSize bytes long or that comes from a sender
        // not listed as connected.
        if(packet.Length-packet.Position!=InputSize||!net.ConnectedClients.ContainsKey(sender))return;
        packet.ReadValueSafe(out byte action);packet.ReadValueSafe(out ulong item);packet.ReadValueSafe(out Vector3 aim);
        AcceptInput(sender,(InputKind)action,item,aim);
    }
}

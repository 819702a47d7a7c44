/*
 * Mirrors the gear shown by a VisEquipment onto a fox rig as generated skinned meshes. Each Update
 * reads six equipped item hashes through Harmony field references. When a slot's hash or variant
 * changes, the slot's old model is torn down and rebuilt from the item prefab's trimmed name.
 * Appearance turns that name into a Finish, FoxArmorGeometry builds the mesh, the rig binds it,
 * and FoxCape animates meshes that carry blend shapes. A helmet with the Lamp detail borrows the
 * native helmet's Light, steers it from the fox's head bone each frame, and puts it back on
 * Dispose or when the head piece changes.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ValheimFox
{
    internal sealed class FoxArmor : IDisposable
    {
        /// <summary>
        /// Each value indexes the pieces array, so the order and count (six) must match the Piece
        /// entries created below.
        /// </summary>
        internal enum Slot { Chest, Legs, Head, Cape, Utility, Trinket }
        /// <summary>
        /// Plate, Scale and Circlet are the shapes that get gloss in UpdatePiece; for the Cape slot
        /// the shape is also passed to FoxCape.Profile.For.
        /// </summary>
        internal enum Shape { Cloth, Hide, Fur, Plate, Scale, Root, Circlet, Weave }
        /// <summary>
        /// Carried inside Finish to FoxArmorGeometry.Create; UpdatePiece also reacts directly to
        /// ShortCape, which is rebuilt when a cape is equipped or removed, and to Lamp, which
        /// captures the helmet's Light.
        /// </summary>
        internal enum Detail
        {
            Plain, Ragged, Stitched, Laced, Quilted, Ribbed, FurRuff, Fenris, Lox, Bear, Bone, Carapace, Flame,
            Hunter, Protector, Vanguard, Woven, Embla, Caller, Drake, Roots, Lamp, Crown, Flowers, Headband, Straw,
            Fishing, Pointed, Pom, Scarf, Cap, FlaredCap, Beaded, Shawl, ShortCape, Belt, Wishbone, Wisp,
            Snowshoe, Skate, Charm, Dress
        }
        /// <summary>
        /// Immutable look of one armor piece: its shape, its decoration and four colors that become
        /// the body, trim, accent and lining materials.
        /// </summary>
        internal readonly struct Finish
        {
            internal readonly Shape Shape;
            internal readonly Detail Detail;
            internal readonly Color Body, Trim, Accent, Lining;
            /// <summary>
            /// Colors are 0xRRGGBB. A missing accent is 42% of the way from body to trim; a missing
            /// lining is 42% of the way from body to a near-black. For body 0xB2A084 and trim
            /// 0x51463A, the accent red is 178 + (81 − 178) × 0.42 ≈ 137 out of 255.
            /// </summary>
            internal Finish(Shape shape, uint body, uint trim, Detail detail = Detail.Plain, uint? accent = null, uint? lining = null)
            {
                Shape = shape;
                Detail = detail;
                Body = FromHex(body);
                Trim = FromHex(trim);
                Accent = accent.HasValue ? FromHex(accent.Value) : Color.Lerp(Body, Trim, 0.42f);
                Lining = lining.HasValue ? FromHex(lining.Value) : Color.Lerp(Body, new Color(0.12f, 0.12f, 0.11f), 0.42f);
            }
            /// <summary>
            /// The shifts plus byte casts keep only the low 8 bits of each shift, so 0x7B332D gives
            /// r 0x7B, g 0x33, b 0x2D; bits above the 24th are dropped and alpha is always opaque.
            /// </summary>
            private static Color FromHex(uint hex)
                => new Color32((byte)(hex >> 16), (byte)(hex >> 8), (byte)hex, byte.MaxValue);
        }
        /// <summary>
        /// Per-slot state. Hash and Variant are the last values seen, even when no model was built.
        /// Detail and SeparateCape are kept for the ShortCape rebuild check.
        /// </summary>
        private sealed class Piece
        {
            internal int Hash, Variant;
            internal Detail Detail;
            internal bool SeparateCape;
            internal FoxCape Flow;
            internal GameObject Model;
            internal Mesh Mesh;
            internal Material[] Materials;

            /// <summary>
            /// The model is deactivated before Destroy because Unity destroys objects only at the
            /// end of the frame, so this hides it at once. The mesh and materials were created for
            /// this piece alone, so they are destroyed here too. Detail and SeparateCape are not
            /// reset.
            /// </summary>
            internal void Clear()
            {
                if (Model)
                {
                    Model.SetActive(false);
                    UnityEngine.Object.Destroy(Model);
                }
                if (Mesh) UnityEngine.Object.Destroy(Mesh);
                if (Materials != null) foreach (Material material in Materials) UnityEngine.Object.Destroy(material);
                Model = null;
                Flow = null;
                Mesh = null;
                Materials = null;
                Hash = Variant = 0;
            }
        }
        /// <summary>
        /// Reads private VisEquipment fields holding the hash of each equipped item's prefab;
        /// UpdatePiece treats 0 as an empty slot.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, int> Chest = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentChestItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> Legs = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLegItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> Head = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentHelmetItemHash");
        /// <summary>
        /// The game's own helmet object, used only to find its Light when the fox wears a Lamp
        /// helmet.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> NativeHelmet = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_helmetItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, int> Cape = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentShoulderItemHash");
        /// <summary>
        /// Only the cape slot passes a variant; every other slot is compared with variant 0.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, int> CapeVariant = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentShoulderItemVariant");
        private static readonly AccessTools.FieldRef<VisEquipment, int> Utility = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentUtilityItemHash");
        private static readonly AccessTools.FieldRef<VisEquipment, int> Trinket = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentTrinketItemHash");
        /// <summary>
        /// Seven finishes for the item keyed "Linen", picked by variant; the first entry is also
        /// the look for any cape that Appearance does not recognise.
        /// </summary>
        private static readonly Finish[] Linen =
        {
            new Finish(Shape.Cloth, 0xB2A084, 0x51463A),
            new Finish(Shape.Cloth, 0x7B332D, 0xB78450),
            new Finish(Shape.Cloth, 0x3F5668, 0xA8957D),
            new Finish(Shape.Cloth, 0x57513B, 0xA4955B),
            new Finish(Shape.Cloth, 0x454449, 0xA49A8B),
            new Finish(Shape.Cloth, 0xA6853E, 0x694829),
            new Finish(Shape.Cloth, 0x614962, 0xBDA58C)
        };

        private readonly VisEquipment equipment;
        private readonly FoxRig rig;
        /// <summary>
        /// Bone index from the rig, used each frame to place the borrowed headlamp.
        /// </summary>
        private readonly int headBone;
        /// <summary>
        /// One Piece per Slot, addressed as pieces[(int)slot].
        /// </summary>
        private readonly Piece[] pieces =
        {
            new Piece(), new Piece(), new Piece(), new Piece(), new Piece(), new Piece()
        };
        /// <summary>
        /// The Light belongs to the native helmet and is never destroyed here. It is only moved,
        /// and lampPosition and lampRotation hold its original local pose for RestoreLamp.
        /// </summary>
        private Light headlamp;
        private Vector3 lampPosition;
        private Quaternion lampRotation;

        internal FoxArmor(VisEquipment equipment, FoxRig rig)
        {
            this.equipment = equipment;
            this.rig = rig;
            headBone = rig.FindBone("Head");
        }

        /// <summary>
        /// Runs each frame. Hiding the fox or losing the equipment or ObjectDB tears everything
        /// down, and because Clear zeroes each Hash, the next visible call rebuilds every equipped
        /// slot.
        /// </summary>
        internal void Update(bool visible, float delta)
        {
            if (!visible || !equipment || !ObjectDB.instance)
            {
                Dispose();
                return;
            }
            // The cape hash is read before the chest is built so the chest knows whether a
            // separate cape will cover it.
            int cape = Cape(equipment);
            UpdatePiece(Slot.Chest, Chest(equipment), separateCape: cape != 0);
            UpdatePiece(Slot.Legs, Legs(equipment));
            UpdatePiece(Slot.Head, Head(equipment));
            UpdatePiece(Slot.Cape, cape, CapeVariant(equipment));
            UpdatePiece(Slot.Utility, Utility(equipment));
            UpdatePiece(Slot.Trinket, Trinket(equipment));
            // Cloth motion is stepped after the rebuilds, so a FoxCape created this frame also
            // moves this frame; only the chest and cape flows are stepped.
            pieces[(int)Slot.Chest].Flow?.Update(delta);
            pieces[(int)Slot.Cape].Flow?.Update(delta);
            // The lamp is placed in world space at the point the head bone's skin matrix maps from
            // (0, 0.554, 0.603). It faces along (0, −0.12, 1), a slight downward tilt, with its up
            // axis following the bone's up.
            if (headlamp)
            {
                Matrix4x4 skin = rig.SkinMatrix(headBone);
                headlamp.transform.SetPositionAndRotation(
                    skin.MultiplyPoint3x4(new Vector3(0, 0.554f, 0.603f)),
                    Quaternion.LookRotation(skin.MultiplyVector(new Vector3(0, -0.12f, 1)), skin.MultiplyVector(Vector3.up)));
            }
        }

        /// <summary>
        /// Returns early unless the hash or variant changed, or the piece is a ShortCape whose cape
        /// state flipped. For example, a chest that resolved to ShortCape (such as Tunic2) is
        /// rebuilt when a cape is put on, even though its hash is the same.
        /// </summary>
        private void UpdatePiece(Slot slot, int hash, int variant = 0, bool separateCape = false)
        {
            Piece piece = pieces[(int)slot];
            if (piece.Hash == hash && piece.Variant == variant && (piece.Detail != Detail.ShortCape || piece.SeparateCape == separateCape)) return;
            piece.Clear();
            // The native lamp's parent outlives its fox; never leave the
            // destroyed mesh holding the helmet's world transform.
            if (slot == Slot.Head) RestoreLamp();
            // Hash and Variant are stored before the empty-slot and missing-prefab returns, so an
            // unknown hash is looked up once rather than every frame.
            piece.Hash = hash;
            piece.Variant = variant;
            if (hash == 0) return;
            GameObject item = ObjectDB.instance.GetItemPrefab(hash);
            if (!item) return;
            // Appearance and the geometry both work on the trimmed name, such as "Dverger" for
            // "HelmetDverger".
            string key = ItemKey(item.name);
            Finish finish = Appearance(key, slot, variant);
            piece.Detail = finish.Detail;
            piece.SeparateCape = separateCape;
            // Searches inactive children too, and records the Light's local pose so RestoreLamp
            // can undo the per-frame moves from Update.
            if (finish.Detail == Detail.Lamp && NativeHelmet(equipment))
            {
                headlamp = NativeHelmet(equipment).GetComponentInChildren<Light>(true);
                if (headlamp)
                {
                    lampPosition = headlamp.transform.localPosition;
                    lampRotation = headlamp.transform.localRotation;
                }
            }
            // Parented under the rig root without keeping world position, and given the root's
            // layer, so it renders and culls like the fox itself.
            piece.Model = new GameObject($"Fox {slot} – {item.name}") { layer = rig.Root.layer };
            piece.Model.transform.SetParent(rig.Root.transform, false);
            SkinnedMeshRenderer renderer = piece.Model.AddComponent<SkinnedMeshRenderer>();
            piece.Mesh = FoxArmorGeometry.Create(rig, slot, finish, key, separateCape);
            rig.BindArmor(renderer, piece.Mesh);
            // A mesh with blend shapes gets FoxCape motion. The Cape slot chooses a profile from
            // its key and shape, and every other slot uses the Tunic profile.
            if (piece.Mesh.blendShapeCount > 0)
            {
                FoxCape.Profile profile = slot == Slot.Cape ? FoxCape.Profile.For(key, finish.Shape) : FoxCape.Profile.Tunic;
                piece.Flow = new FoxCape(renderer, rig.Root.transform, profile.Stiffness);
            }
            bool shiny = finish.Shape is Shape.Plate or Shape.Scale or Shape.Circlet;
            // Unity matches sharedMaterials to submeshes by index, so this order decides which
            // color each submesh of the generated mesh receives. Straps are the body color pulled
            // 65% toward a dark brown.
            piece.Materials = new[]
            {
                MakeMaterial("body", finish.Body, shiny ? 0.025f : 0),
                MakeMaterial("trim", finish.Trim, shiny ? 0.045f : 0),
                MakeMaterial("straps", Color.Lerp(finish.Body, new Color(0.12f, 0.07f, 0.035f), 0.65f), 0),
                MakeMaterial("accent", finish.Accent, shiny ? 0.015f : 0),
                MakeMaterial("lining", finish.Lining, 0)
            };
            renderer.sharedMaterials = piece.Materials;
        }

        /// <summary>
        /// Creates a new material from rig.ArmorShader; the piece owns it and Clear destroys it.
        /// The white texture makes the tint alone set the color, scaled to 52%: a body red of
        /// 178/255 ≈ 0.70 becomes ≈ 0.36. The optional properties are set only if the shader has
        /// them.
        /// </summary>
        private Material MakeMaterial(string name, Color color, float gloss)
        {
            Material material = new(rig.ArmorShader) { name = "Fox armor " + name };
            material.SetTexture("_MainTex", Texture2D.whiteTexture);
            material.SetColor("_Color", new Color(color.r * 0.52f, color.g * 0.52f, color.b * 0.52f, 1));
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", gloss);
            if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
            if (material.HasProperty("_UseWind")) material.SetFloat("_UseWind", 0);
            return material;
        }
        /// <summary>
        /// Strips at most one SP_ or FW_ tag, then the first matching one of Armor, Helmet or Cape.
        /// So "CapeLinen" becomes "Linen" and "ArmorRootChest" becomes "RootChest"; any other name
        /// passes through as it is.
        /// </summary>
        private static string ItemKey(string key)
        {
            if (key.StartsWith("SP_", StringComparison.Ordinal) || key.StartsWith("FW_", StringComparison.Ordinal))
                key = key.Substring(3);
            foreach (string prefix in new[] { "Armor", "Helmet", "Cape" })
                if (key.StartsWith(prefix, StringComparison.Ordinal))
                    return key.Substring(prefix.Length);
            return key;
        }
        /// <summary>
        /// The first match wins. Linen's variant is clamped, so variant 9 uses Linen[6] and a
        /// negative variant uses Linen[0].
        /// </summary>
        private static Finish Appearance(string key, Slot slot, int variant)
        {
            if (key == "Linen") return Linen[Mathf.Clamp(variant, 0, Linen.Length - 1)];
            bool tunic = Starts(key, "Tunic");
            // "Tunic" and "Dress" are both five characters, so Substring(5) is the number;
            // "Tunic7" parses as 7, and a non-numeric suffix falls through to the name switch
            // below.
            if ((tunic || Starts(key, "Dress")) && int.TryParse(key.Substring(5), out int number))
            {
                // 2, 5 and 8 give ShortCape on tunics and Shawl on dresses; 3, 6 and 9 give
                // Beaded; any other number, 10 included, gives Stitched or Dress.
                Detail detail = number switch
                {
                    2 or 5 or 8 => tunic ? Detail.ShortCape : Detail.Shawl,
                    3 or 6 or 9 => Detail.Beaded,
                    _ => tunic ? Detail.Stitched : Detail.Dress
                };
                // Color bands: 10 and up, then 7–9, then tunics 4–6. After that, dresses 4–6 and
                // tunics below 4 share a blue finish, and dresses below 4 get the last one. For
                // example, Dress5 is a blue Shawl and Tunic5 a red ShortCape.
                if (number >= 10)
                    return new Finish(Shape.Cloth, 0xB2A084, 0x706049, detail, 0xCEBE99);
                if (number >= 7)
                    return new Finish(Shape.Cloth, 0xC1A13F, 0xA8904A, detail, 0x424B71, 0x554B33);
                if (number >= 4 && tunic)
                    return new Finish(Shape.Cloth, 0x783434, 0x6789AC, detail, 0xB6A082, 0x532823);
                if (number >= 4 || tunic)
                    return new Finish(Shape.Cloth, 0x465E83, 0xBBA986, detail, 0x6C84AA);
                return new Finish(Shape.Cloth, 0x7F6049, 0xC59D72, detail, 0x5D687C);
            }
            // Arms are tested top to bottom, so a longer name must come before a shorter prefix it
            // contains: RootCrown before Root, BerserkerUndead before Berserker, DeepNorthHeavy
            // and DeepNorthMedium before DeepNorth, and Mage…_Ashlands before Mage. Named trinkets
            // precede the generic Utility/Trinket charm. The last arm gives unknown capes Linen[0]
            // and anything else a plain hide.
            return key switch
            {
                "RootCrown" => new Finish(Shape.Root, 0x735A38, 0xB39C61, Detail.Roots),
                string k when Starts(k, "Root") => new Finish(Shape.Root, 0x534834, 0x88865A, Detail.Plain, 0x697A4C, 0x39352C),
                "Asksvin" => new Finish(Shape.Scale, 0x46514B, 0x646A59, Detail.Hunter, 0x778374),
                "DeepNorthMage" => new Finish(Shape.Cloth, 0x283D65, 0xB8A160, Detail.Caller, 0x7C91A6, 0x253149),
                "DNMage" => new Finish(Shape.Cloth, 0xC4C1AD, 0x9C9075, Detail.Caller, 0x364A68, 0x4C524F),
                string k when Starts(k, "DeepNorthMage") => new Finish(Shape.Cloth, 0x9C8E79, 0xBA985A, Detail.Caller, 0x364A68, 0x4C524F),
                "Drake" => new Finish(Shape.Scale, 0x637785, 0xB6CBCD, Detail.Drake),
                "Feather" => new Finish(Shape.Fur, 0x293338, 0x465659, Detail.Plain, 0x596A65, 0x1E2628),
                "Ash" => new Finish(Shape.Cloth, 0x384C5D, 0x7E9AAB, Detail.Plain, 0x627B84, 0x28343E),
                "Dverger" => new Finish(Shape.Circlet, 0x827A4B, 0xD8C97E, Detail.Lamp),
                "CrownofValheim" => new Finish(Shape.Circlet, 0xB68B48, 0xE4BD67, Detail.Crown),
                "MidsummerCrown" => new Finish(Shape.Circlet, 0x61723F, 0xE6BA95, Detail.Flowers),
                "SweatBand" => new Finish(Shape.Cloth, 0xA44445, 0xE3CCAC, Detail.Headband),
                "Yule" => new Finish(Shape.Cloth, 0x9A312C, 0xE0D1B5, Detail.Pom),
                "Celebration" => new Finish(Shape.Cloth, 0x68477E, 0xDABD79, Detail.Pointed),
                "PointyHat" => new Finish(Shape.Cloth, 0x52446F, 0xAE99CB, Detail.Pointed),
                "FishingHat" => new Finish(Shape.Cloth, 0x746249, 0xBBAC75, Detail.Fishing),
                "StrawHat" => new Finish(Shape.Cloth, 0xB79758, 0xD5B36B, Detail.Straw),
                "Harvester1" => new Finish(Shape.Cloth, 0xA48651, 0xCCB17B, Detail.Stitched),
                "Harvester2" => new Finish(Shape.Cloth, 0xA48651, 0xCCB17B, Detail.Shawl),
                "Odin" => new Finish(Shape.Cloth, 0x3B3C44, 0x96949A, Detail.Fenris),
                "Hat1" => new Finish(Shape.Cloth, 0x4B688E, 0xB6A38E, Detail.Scarf),
                "Hat2" => new Finish(Shape.Cloth, 0x657D49, 0xADB88B, Detail.Scarf),
                "Hat3" => new Finish(Shape.Fur, 0x785B47, 0xB28E6A, Detail.Cap),
                "Hat4" => new Finish(Shape.Cloth, 0x547343, 0xBEB47C, Detail.FlaredCap),
                "Hat5" => new Finish(Shape.Cloth, 0xA34442, 0xB97A65, Detail.Cap),
                "Hat6" => new Finish(Shape.Cloth, 0xBB9949, 0xDCC583, Detail.Scarf),
                "Hat7" => new Finish(Shape.Cloth, 0xA14241, 0xCA8A73, Detail.Scarf),
                "Hat8" => new Finish(Shape.Fur, 0x686665, 0xA5A2A1, Detail.Cap),
                "Hat9" => new Finish(Shape.Cloth, 0xC77C49, 0xD9AB75, Detail.FlaredCap),
                "Hat10" => new Finish(Shape.Cloth, 0x785684, 0xAC8FA9, Detail.Cap),
                "BeltStrength" => new Finish(Shape.Hide, 0x684C35, 0xD5B169, Detail.Belt),
                "Wishbone" => new Finish(Shape.Hide, 0x775B44, 0xD5CCAE, Detail.Wishbone),
                "Demister" => new Finish(Shape.Hide, 0x465E75, 0x9BC8DC, Detail.Wisp),
                "IceShoes" => new Finish(Shape.Hide, 0x614E3B, 0x9C825F, Detail.Snowshoe),
                "IceSkates" => new Finish(Shape.Hide, 0x403C37, 0xA3AEB1, Detail.Skate),
                string k when Starts(k, "Rags") => new Finish(Shape.Cloth, 0x8E8270, 0xB8A991, Detail.Ragged),
                string k when Starts(k, "TrollLeather") || k == "TrollHide" => new Finish(Shape.Hide, 0x375C82, 0x81A6B6, Detail.Laced),
                string k when Starts(k, "Leather") || k == "DeerHide" => new Finish(Shape.Hide, 0x634935, 0xA18053, Detail.Stitched, 0x926144, 0x484838),
                string k when Starts(k, "Bronze") => new Finish(Shape.Plate, 0xA26A37, 0xD69C59, Detail.Ribbed, 0x6D442D, 0x41372D),
                string k when Starts(k, "Iron") => new Finish(Shape.Scale, 0x767F84, 0xAAB1AC, Detail.Ribbed, 0x7A5735, 0x3C4544),
                string k when Starts(k, "Padded") => new Finish(Shape.Plate, 0x445461, 0x87929A, Detail.Quilted, 0xC0A56F, 0x373A3E),
                string k when Starts(k, "Wolf") => new Finish(Shape.Fur, 0x818580, 0xC1C0AF, Detail.FurRuff, 0x8A654A, 0x554941),
                string k when Starts(k, "Fenring") => new Finish(Shape.Fur, 0x424B53, 0x8F9BA2, Detail.Fenris, 0x746D58, 0x2B3037),
                string k when Starts(k, "Lox") => new Finish(Shape.Fur, 0x846A49, 0xC2A581, Detail.Lox),
                string k when Starts(k, "BerserkerUndead") => new Finish(Shape.Scale, 0x66564A, 0xD2C5A7, Detail.Bone),
                string k when Starts(k, "Berserker") => new Finish(Shape.Fur, 0x52413A, 0xAE8B65, Detail.Bear),
                string k when Starts(k, "Carapace") => new Finish(Shape.Scale, 0x414B52, 0x909CA0, Detail.Carapace, 0x9A6950, 0x302B2B),
                string k when Starts(k, "Flametal") => new Finish(Shape.Plate, 0x52575B, 0xB1896B, Detail.Flame, 0xB95330, 0x242A2E),
                string k when Starts(k, "AshlandsMedium") => new Finish(Shape.Hide, 0x5D644D, 0x9E9D8B, Detail.Hunter, 0x70764C, 0x343934),
                string k when Starts(k, "DeepNorthHeavy") || k == "DNHeavy" => new Finish(Shape.Plate, 0x34536D, 0xB38B50, Detail.Protector, 0xB5B5AE, 0x273F56),
                string k when Starts(k, "DeepNorthMedium") || k == "DNMediumHood" => new Finish(Shape.Fur, 0x686056, 0xA6B6B4, Detail.Vanguard),
                string k when Starts(k, "DeepNorth") => new Finish(Shape.Fur, 0x837569, 0xBBA487, Detail.FurRuff),
                string k when Starts(k, "Mage") && k.EndsWith("_Ashlands", StringComparison.Ordinal) => new Finish(Shape.Cloth, 0x344E66, 0x9EA8A4, Detail.Embla, 0x596E7F, 0x2F3539),
                string k when Starts(k, "Mage") => new Finish(Shape.Cloth, 0x703731, 0x855346, Detail.Woven, 0x929184, 0x262B2A),
                _ when Starts(key, "TrinketBlack") => new Finish(Shape.Hide, 0x383139, 0x9778AC, Detail.Charm),
                _ when Starts(key, "TrinketBloodGold") => new Finish(Shape.Hide, 0x8F5430, 0xD78062, Detail.Charm),
                _ when Starts(key, "TrinketBronze") => new Finish(Shape.Hide, 0x785436, 0xC29257, Detail.Charm),
                _ when Starts(key, "TrinketCarapace") => new Finish(Shape.Hide, 0x45445B, 0x9F9AC3, Detail.Charm),
                _ when Starts(key, "TrinketChitin") => new Finish(Shape.Hide, 0x5B674E, 0x91B495, Detail.Charm),
                _ when Starts(key, "TrinketFlametal") => new Finish(Shape.Hide, 0x6B3437, 0xD48B5C, Detail.Charm),
                _ when Starts(key, "TrinketIron") => new Finish(Shape.Hide, 0x545E62, 0xA89B83, Detail.Charm),
                _ when Starts(key, "TrinketScale") => new Finish(Shape.Hide, 0x495B45, 0xABBA78, Detail.Charm),
                _ when Starts(key, "TrinketSilver") => new Finish(Shape.Hide, 0x58646E, 0xAAB9C0, Detail.Charm),
                _ when slot is Slot.Utility or Slot.Trinket => new Finish(Shape.Hide, 0x77543D, 0xB7A174, Detail.Charm),
                _ => slot == Slot.Cape ? Linen[0] : new Finish(Shape.Hide, 0x695C4D, 0xB4A08A)
            };
        }
        /// <summary>
        /// Ordinal comparison keeps the current culture from changing which prefixes match.
        /// </summary>
        private static bool Starts(string value, string prefix) => value.StartsWith(prefix, StringComparison.Ordinal);
        /// <summary>
        /// Also called from Update whenever the fox is hidden, so repeated calls must do nothing
        /// harmful; both steps check before acting and null their references.
        /// </summary>
        public void Dispose()
        {
            RestoreLamp();
            foreach (Piece piece in pieces) piece.Clear();
        }

        /// <summary>
        /// Puts the borrowed Light back at its captured local pose under the native helmet and
        /// drops the reference. Unity's object check skips a light that was already destroyed.
        /// </summary>
        private void RestoreLamp()
        {
            if (headlamp) headlamp.transform.SetLocalPositionAndRotation(lampPosition, lampRotation);
            headlamp = null;
        }
    }
}

/*
 * Builds every gameplay asset in memory and publishes it through static fields that MainScene
 * reads right after Build returns. The order inside Build matters. Weapon copies BulletPrefab,
 * DecalPrefab and BloodPrefab at the moment it is called. Magazines and weapons point at ammo
 * boxes made just before them. Operators, the battle pass and the gacha banner point at finished
 * weapons and operators. Each helper that creates a GameObject parents it to s_Prefabs, so the
 * transform given to Build decides where all prefabs sit. A second Build call assigns new objects
 * to every static field and does not destroy the earlier ones.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace Highway.Play
{
    // The small content of the main scene: item, weapon and operator assets, the battle pass and
    // the gacha banner, and the prefabs they point at (pickups, bullet, decals, grenade, enemy).
    // Art and clips are blank named placeholders. Build() makes a fresh set for each scene build,
    // since prefabs live in the scene (under the inactive "Prefabs" holder).
    public static class Content
    {
        /// <summary>
        /// Filled near the end of Build in the order VIPER, GHOST. MainScene takes index 0 for the
        /// player prefab's default body sprite, so reordering changes the default look.
        /// </summary>
        public static SkinData[] Operators;
        public static WeaponData[] Weapons;
        /// <summary>
        /// Build walks this list to make one pickup prefab per entry, so an item left out of it
        /// gets no dropPrefab. MainScene copies it into the inventory's allGameItems.
        /// </summary>
        public static List<ItemData> AllItems;

        /// <summary>
        /// Direct handles to single assets, so later steps in Build and MainScene can link them
        /// without searching the lists.
        /// </summary>
        public static WeaponData Rifle, Pistol, Shotgun;
        public static MagazineData RifleMag, PistolMag;
        public static ItemData RifleAmmo, PistolAmmo, ShellBox;
        public static MedkitData Medkit, Ration;
        public static ExplosiveData Grenade;
        public static ItemData Sight, Flashlight, Helmet, Vest, ZipTies;

        /// <summary>
        /// Weapon reads the first three when it is called, so they must be assigned before any
        /// weapon is built.
        /// </summary>
        public static GameObject BulletPrefab, DecalPrefab, BloodPrefab, GrenadePrefab, EnemyPrefab;
        public static BattlePassData Pass;
        public static GachaBannerData Banner;

        /// <summary>
        /// Parent for every object that Prefab makes. It is set at the start of Build and kept
        /// afterwards.
        /// </summary>
        private static Transform s_Prefabs;

        // ---------------- placeholders ----------------
        public static AudioClip Clip(string name, float seconds = 1f)
        {
            // Length is in samples at 44.1 kHz, mono, not streamed: 0.3 seconds rounds to 13230
            // samples. Mathf.Max keeps the length at one sample or more when seconds is zero or
            // negative.
            return AudioClip.Create(name, Mathf.Max(1, Mathf.RoundToInt(44100 * seconds)), 1, 44100, false);
        }

        public static Texture2D Art(string name, int width = 32, int height = 32)
        {
            // No pixels are written; only the size and name matter for these assets.
            Texture2D tex = new Texture2D(width, height);
            tex.name = name;
            return tex;
        }

        // pixelsPerUnit 64: a 64x128 texture is a 1 x 2 unit sprite.
        public static Sprite SpriteArt(string name, int width, int height, Vector2 pivot)
        {
            // The rect covers the whole texture, and the pivot is normalized. (0.5, 0) puts the
            // pivot at bottom centre, so body sprites stand on their object's origin.
            Sprite s = Sprite.Create(Art(name, width, height), new Rect(0, 0, width, height), pivot, 64f);
            s.name = name;
            return s;
        }

        private static GameObject Prefab(string name, string layer = "Default")
        {
            GameObject go = new GameObject(name);
            // worldPositionStays false keeps the new object at the holder's local origin. Because
            // the holder is inactive, components added later do not run Awake.
            go.transform.SetParent(s_Prefabs, false);
            // The layer name must exist in the project's layer settings.
            go.layer = LayerMask.NameToLayer(layer);
            return go;
        }

        // ---------------- items ----------------
        private static T Item<T>(string name, ItemType type, int w, int h, int price, int capacity = 1) where T : ItemData
        {
            // Each call creates a new ScriptableObject instance, so every build gets its own
            // assets. The name goes to both the Unity object name and itemName.
            T item = ScriptableObject.CreateInstance<T>();
            item.name = name;
            item.itemName = name;
            item.type = type;
            item.gridWidth = w;
            item.gridHeight = h;
            item.price = price;
            // Defaults to 1. Callers pass per-item values, such as 60 for the 5.56 box and 30 for
            // the STANAG magazine.
            item.maxCapacity = capacity;
            // Icon size follows the grid footprint at 32 pixels per cell. The 4x2 "M4 Carbine"
            // gets a 128x64 texture named "icon_M4_Carbine".
            item.icon = Art("icon_" + name.Replace(' ', '_'), 32 * w, 32 * h);
            return item;
        }

        private static WeaponData Weapon(string name, WeaponCategory category, WeaponTier tier, AmmoCaliber caliber, int w, int h, int price, string altSkinId, string altSkinName, SkinRarity altRarity)
        {
            WeaponData wd = Item<WeaponData>(name, ItemType.Weapon, w, h, price);
            wd.category = category;
            wd.weaponTier = tier;
            wd.caliber = caliber;
            // skins[0] is always the default variant and reuses the weapon icon. skins[1] is the
            // alternate skin with its own icon. Build and the gacha banner index skins[1]
            // directly, so this order must be kept.
            wd.skins = new List<WeaponSkinVariant>
            {
                new WeaponSkinVariant { skinId = "weapon_default", skinName = "Standard Issue", rarity = SkinRarity.Common, icon = wd.icon },
                new WeaponSkinVariant { skinId = altSkinId, skinName = altSkinName, rarity = altRarity, icon = Art("icon_" + altSkinId, 32 * w, 32 * h) }
            };
            // Spaces become underscores in clip names: "M4 Carbine" gives "wpn_Fire_M4_Carbine".
            string key = name.Replace(' ', '_');
            wd.equipSound = Clip("wpn_Equip_" + key, 0.3f);
            wd.unequipSound = Clip("wpn_Unequip_" + key, 0.3f);
            wd.adsSound = Clip("wpn_ADS_" + key, 0.2f);
            wd.fireSound = Clip("wpn_Fire_" + key, 0.4f);
            wd.bulletHitFlesh = Clip("hit_Flesh", 0.2f);
            wd.bulletHitEnv = Clip("hit_Env", 0.2f);
            // These are copies of the references current at call time. Reassigning the static
            // prefab fields later does not update weapons that were already built.
            wd.bulletPrefab = BulletPrefab;
            wd.decalPrefab = DecalPrefab;
            wd.bloodPrefab = BloodPrefab;
            return wd;
        }

        // One pickup prefab per item: PickupItem.itemData is set here, not by Setup.
        private static GameObject Pickup(ItemData item)
        {
            // The "Loot" layer is the one MainScene passes as the inventory's pickupLayer. The
            // name becomes, for example, "Pickup_5.56_Ammo_Box".
            GameObject go = Prefab("Pickup_" + item.itemName.Replace(' ', '_'), "Loot");
            go.AddComponent<NetworkObject>();
            go.AddComponent<Rigidbody>();
            BoxCollider box = go.AddComponent<BoxCollider>();
            // The collider grows with the grid footprint. The 4x2 rifle gets 0.9 x 0.2 x 0.5, and
            // a 1x1 item gets 0.3 x 0.2 x 0.3.
            box.size = new Vector3(0.2f * item.gridWidth + 0.1f, 0.2f, 0.2f * item.gridHeight + 0.1f);
            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            // At 100 pixels per unit, the rifle's 128x64 icon shows as 1.28 x 0.64 units.
            sr.sprite = Sprite.Create(item.icon, new Rect(0, 0, item.icon.width, item.icon.height), new Vector2(0.5f, 0.5f), 100f);
            PickupItem pickup = go.AddComponent<PickupItem>();
            pickup.itemData = item;
            pickup.dropSound = Clip("loot_Drop", 0.3f);
            // Links the item back to its pickup, which lets MainScene place a medkit through
            // Content.Medkit.dropPrefab.
            item.dropPrefab = go;
            return go;
        }

        // First-person view model: a sprite body with the named "Socket_" points for attachments.
        private static GameObject ViewPrefab(string name, Texture2D art, params string[] sockets)
        {
            GameObject go = Prefab(name);
            go.AddComponent<SpriteRenderer>().sprite = Sprite.Create(art, new Rect(0, 0, art.width, art.height), new Vector2(0.5f, 0.5f), 100f);
            // Each socket is an empty child named exactly as given. The rifle's three sockets
            // match its three availableSlots.
            foreach (string socket in sockets)
            {
                GameObject point = new GameObject(socket);
                point.transform.SetParent(go.transform, false);
            }
            return go;
        }

        private static GameObject Decal(string name)
        {
            // A thin 0.1 x 0.1 x 0.01 trigger on the "Decal" layer. It is shared by bullet holes
            // and blood splats.
            GameObject go = Prefab(name, "Decal");
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.size = new Vector3(0.1f, 0.1f, 0.01f);
            box.isTrigger = true;
            go.AddComponent<SpriteRenderer>().sprite = SpriteArt("fx_" + name, 16, 16, new Vector2(0.5f, 0.5f));
            go.AddComponent<DecalLife>();
            return go;
        }

        private static SkinVariant Variant(string id, string skinName, SkinRarity rarity)
        {
            // At 64 pixels per unit the portrait is 1 x 1 unit. The body is 1 x 2 units with its
            // pivot at the feet.
            return new SkinVariant
            {
                skinId = id, skinName = skinName, rarity = rarity,
                portraitSprite = SpriteArt("portrait_" + id, 64, 64, new Vector2(0.5f, 0.5f)),
                bodySprite = SpriteArt("body_" + id, 64, 128, new Vector2(0.5f, 0f))
            };
        }

        public static void Build(Transform prefabs)
        {
            // Must come first, because every Prefab call below parents to this transform.
            s_Prefabs = prefabs;

            // ---- effect and world prefabs ----
            BulletPrefab = Prefab("Bullet");
            // An 8x8 sprite at 64 pixels per unit is 0.125 units across.
            BulletPrefab.AddComponent<SpriteRenderer>().sprite = SpriteArt("fx_Bullet", 8, 8, new Vector2(0.5f, 0.5f));
            BulletPrefab.AddComponent<PhysicalBullet>();
            DecalPrefab = Decal("BulletHole");
            BloodPrefab = Decal("BloodSplat");

            // ---- ammo ----
            RifleAmmo = Item<ItemData>("5.56 Ammo Box", ItemType.AmmoBox, 1, 1, 120, 60);
            // Item takes no caliber argument, so it is set after creation on each ammo box and
            // magazine.
            RifleAmmo.caliber = AmmoCaliber.Caliber_5_56_45;
            PistolAmmo = Item<ItemData>("9mm Ammo Box", ItemType.AmmoBox, 1, 1, 80, 50);
            PistolAmmo.caliber = AmmoCaliber.Caliber_9_19;
            ShellBox = Item<ItemData>("12ga Shell Box", ItemType.AmmoBox, 1, 1, 100, 24);
            ShellBox.caliber = AmmoCaliber.Shell_12_70;

            RifleMag = Item<MagazineData>("STANAG Magazine", ItemType.Magazine, 1, 2, 60, 30);
            RifleMag.caliber = AmmoCaliber.Caliber_5_56_45;
            // Ties each magazine to the ammo box of the same caliber, which is built just above
            // it.
            RifleMag.ammoBoxTemplate = RifleAmmo;
            RifleMag.reloadTime = 2f;
            RifleMag.reloadOutSound = Clip("mag_Out_Rifle", 0.4f);
            RifleMag.reloadInSound = Clip("mag_In_Rifle", 0.4f);
            PistolMag = Item<MagazineData>("Pistol Magazine", ItemType.Magazine, 1, 1, 40, 15);
            PistolMag.caliber = AmmoCaliber.Caliber_9_19;
            PistolMag.ammoBoxTemplate = PistolAmmo;
            PistolMag.reloadTime = 1.5f;
            PistolMag.reloadOutSound = Clip("mag_Out_Pistol", 0.3f);
            PistolMag.reloadInSound = Clip("mag_In_Pistol", 0.3f);

            // ---- weapons ----
            Rifle = Weapon("M4 Carbine", WeaponCategory.Rifle, WeaponTier.Tier2, AmmoCaliber.Caliber_5_56_45, 4, 2, 2400, "m4_tiger", "Tiger Stripe", SkinRarity.Rare);
            Rifle.description = "Standard issue 5.56 carbine. Reliable at medium range, fed from any STANAG magazine and forgiving in the hands of a new recruit.";
            // Overrides Item's default capacity of 1 so that it matches the STANAG magazine's 30.
            Rifle.maxCapacity = 30;
            Rifle.defaultMagazine = RifleMag;
            Rifle.ammoBoxTemplate = RifleAmmo;
            Rifle.allowedFireModes = new List<FireMode> { FireMode.Semi, FireMode.Auto, FireMode.Burst };
            Rifle.availableSlots = new List<AttachmentArchetype> { AttachmentArchetype.Sight, AttachmentArchetype.Laser, AttachmentArchetype.Muzzle };
            Rifle.damage = 30f; Rifle.range = 150f; Rifle.armorPenetration = 1;
            Rifle.fireRate = 0.1f; Rifle.reloadTime = 2f; Rifle.bulletSpeed = 400f; Rifle.bulletDrop = 1f;
            Rifle.hipSpread = 0.04f; Rifle.adsSpread = 0.01f;
            // The default view uses the weapon icon, and the Tiger Stripe skin gets its own view.
            // Both carry the same three socket names.
            Rifle.viewPrefab = ViewPrefab("View_M4_Carbine", Rifle.icon, "Socket_Sight", "Socket_Laser", "Socket_Muzzle");
            Rifle.skins[1].viewPrefab = ViewPrefab("View_M4_Tiger", Rifle.skins[1].icon, "Socket_Sight", "Socket_Laser", "Socket_Muzzle");

            Pistol = Weapon("P226 Pistol", WeaponCategory.Pistol, WeaponTier.Tier1, AmmoCaliber.Caliber_9_19, 2, 1, 800, "p226_gold", "Gold Plate", SkinRarity.Legendary);
            Pistol.description = "Compact 9mm sidearm.";
            Pistol.maxCapacity = 15;
            Pistol.defaultMagazine = PistolMag;
            Pistol.ammoBoxTemplate = PistolAmmo;
            Pistol.allowedFireModes = new List<FireMode> { FireMode.Semi };
            Pistol.availableSlots = new List<AttachmentArchetype> { AttachmentArchetype.Laser };
            Pistol.damage = 20f; Pistol.range = 60f; Pistol.armorPenetration = 0;
            // Spread values and a view prefab are not set for the pistol, so they keep
            // WeaponData's defaults.
            Pistol.fireRate = 0.2f; Pistol.reloadTime = 1.5f; Pistol.bulletSpeed = 300f; Pistol.bulletDrop = 2f;

            Shotgun = Weapon("M870 Shotgun", WeaponCategory.Shotgun, WeaponTier.Tier3, AmmoCaliber.Shell_12_70, 4, 1, 3000, "m870_rust", "Rust Bucket", SkinRarity.Rare);
            Shotgun.description = "Pump-action 12 gauge, loaded shell by shell.";
            // No defaultMagazine is set. Reloading is described by insertRoundDuration, 0.5
            // seconds per shell, up to the 6 in maxCapacity.
            Shotgun.noMagazineRequired = true;
            Shotgun.maxCapacity = 6;
            Shotgun.insertRoundDuration = 0.5f;
            Shotgun.ammoBoxTemplate = ShellBox;
            Shotgun.isShotgun = true;
            Shotgun.pelletsCount = 8;
            Shotgun.allowedFireModes = new List<FireMode> { FireMode.Semi };
            Shotgun.availableSlots = new List<AttachmentArchetype> { AttachmentArchetype.Laser };
            Shotgun.damage = 12f; Shotgun.range = 40f; Shotgun.armorPenetration = 0;
            Shotgun.fireRate = 0.8f; Shotgun.reloadTime = 3f; Shotgun.bulletSpeed = 250f; Shotgun.bulletDrop = 3f;
            Shotgun.hipSpread = 0.08f; Shotgun.adsSpread = 0.05f;

            // This order is what the network menu receives as availableWeapons.
            Weapons = new[] { Rifle, Pistol, Shotgun };

            // ---- consumables and gear ----
            Medkit = Item<MedkitData>("Medkit", ItemType.Medkit, 1, 1, 300, 100);
            Medkit.healthPerSecond = 25f;
            Ration = Item<MedkitData>("Ration", ItemType.Food, 1, 1, 60, 60);
            Ration.hungerPerSecond = 20f;
            Ration.staminaRestore = 10f;

            // Built right before the Frag Grenade item so that physicalPrefab can point at it.
            GrenadePrefab = Prefab("Grenade");
            GrenadePrefab.AddComponent<NetworkObject>();
            GrenadePrefab.AddComponent<SphereCollider>().radius = 0.1f;
            GrenadePrefab.AddComponent<SpriteRenderer>().sprite = SpriteArt("fx_Grenade", 16, 16, new Vector2(0.5f, 0.5f));
            GrenadePrefab.AddComponent<NetworkExplosive>();
            Grenade = Item<ExplosiveData>("Frag Grenade", ItemType.Explosive, 1, 1, 250);
            Grenade.equipSlot = EquipSlot.Tactical;
            Grenade.physicalPrefab = GrenadePrefab;
            Grenade.fuseTime = 3f; Grenade.blastRadius = 6f; Grenade.blastDamage = 150f;
            Grenade.explosionSound = Clip("fx_Explosion", 1.5f);

            // Archetype decides which slot it fits: Sight fits only the rifle. The flashlight uses
            // the Laser archetype, which all three weapons list.
            Sight = Item<ItemData>("Red Dot Sight", ItemType.Attachment, 1, 1, 400);
            Sight.attachmentArchetype = AttachmentArchetype.Sight;
            Sight.adsZoomMultiplier = 2f;
            Sight.adsSpeedModifier = 0.95f;
            Sight.showCrosshairInADS = true;
            Sight.attachmentViewPrefab = ViewPrefab("View_Red_Dot_Sight", Sight.icon);
            Flashlight = Item<ItemData>("Tactical Flashlight", ItemType.Attachment, 1, 1, 250);
            Flashlight.attachmentArchetype = AttachmentArchetype.Laser;
            Flashlight.isFlashlight = true;
            Flashlight.lightRange = 40f;
            Flashlight.lightAngle = 50f;
            Flashlight.attachmentViewPrefab = ViewPrefab("View_Tactical_Flashlight", Flashlight.icon);

            Helmet = Item<ItemData>("Combat Helmet", ItemType.Armor, 2, 2, 600, 3);
            Helmet.equipSlot = EquipSlot.Helmet;
            Vest = Item<ItemData>("Plate Vest", ItemType.Armor, 2, 3, 900, 5);
            Vest.equipSlot = EquipSlot.Vest;
            ZipTies = Item<ItemData>("Zip Ties", ItemType.Other, 1, 1, 50, 5);

            // Sixteen entries, one per item asset built above. Each gets exactly one pickup in the
            // loop below.
            AllItems = new List<ItemData>
            {
                Rifle, Pistol, Shotgun, RifleMag, PistolMag, RifleAmmo, PistolAmmo, ShellBox,
                Medkit, Ration, Grenade, Sight, Flashlight, Helmet, Vest, ZipTies
            };
            foreach (ItemData item in AllItems) Pickup(item);

            // ---- enemy ----
            EnemyPrefab = Prefab("Enemy", "Enemy");
            EnemyPrefab.AddComponent<NetworkObject>();
            CapsuleCollider capsule = EnemyPrefab.AddComponent<CapsuleCollider>();
            capsule.center = new Vector3(0f, 1f, 0f);
            capsule.height = 2f;
            capsule.radius = 0.4f;
            EnemyPrefab.AddComponent<SpriteRenderer>().sprite = SpriteArt("body_Enemy", 64, 128, new Vector2(0.5f, 0f));
            EnemyPrefab.AddComponent<EnemyAI>();

            // ---- operators ----
            SkinData viper = ScriptableObject.CreateInstance<SkinData>();
            viper.name = "VIPER";
            viper.operatorName = "VIPER";
            viper.operatorClass = OperatorClass.Assault;
            viper.description = "Front-line rifleman. Steady hands with carbines, first through the door and the last to fall back when the convoy takes fire.";
            viper.skins = new List<SkinVariant> { Variant("default", "Standard", SkinRarity.Common), Variant("viper_desert", "Desert Hawk", SkinRarity.Epic) };
            // The default sprites are taken from skins[0], so the first variant must be the
            // standard one.
            viper.skinSprite = viper.skins[0].bodySprite;
            viper.portraitSprite = viper.skins[0].portraitSprite;
            viper.hpBonus = 100f; viper.staminaBonus = 100f;
            viper.walkSpeedBase = 3f; viper.sprintSpeedBase = 4.5f; viper.crouchSpeedBase = 1.5f;
            viper.masteries = new[] { new WeaponMastery { category = WeaponCategory.Rifle, recoilMult = 0.85f, spreadMult = 0.9f, adsSpeedMult = 1.1f } };
            // RifleMag is listed twice, which gives two separate entries in the starter list.
            viper.starterItems = new ItemData[] { Rifle, RifleMag, RifleMag, Pistol, PistolMag, Medkit, Ration, Grenade, ZipTies };

            SkinData ghost = ScriptableObject.CreateInstance<SkinData>();
            ghost.name = "GHOST";
            ghost.operatorName = "GHOST";
            ghost.operatorClass = OperatorClass.Recon;
            ghost.description = "Scout and close-quarters specialist. Light on armour, long on wind.";
            ghost.skins = new List<SkinVariant> { Variant("ghost_base", "Field Issue", SkinRarity.Common), Variant("ghost_night", "Night Owl", SkinRarity.Legendary) };
            ghost.skinSprite = ghost.skins[0].bodySprite;
            ghost.portraitSprite = ghost.skins[0].portraitSprite;
            ghost.hpBonus = 90f; ghost.staminaBonus = 130f; ghost.staminaRegenBase = 15f;
            ghost.walkSpeedBase = 3.3f; ghost.sprintSpeedBase = 5f; ghost.crouchSpeedBase = 1.8f;
            ghost.aimSettleDuration = 1.2f;
            ghost.masteries = new[]
            {
                new WeaponMastery { category = WeaponCategory.Shotgun, recoilMult = 0.8f, spreadMult = 0.85f, adsSpeedMult = 1f },
                new WeaponMastery { category = WeaponCategory.Pistol, recoilMult = 0.9f, spreadMult = 0.9f, adsSpeedMult = 1.2f }
            };
            // GHOST's starter list has no RifleMag; its ammo comes from ShellBox and PistolMag.
            ghost.starterItems = new ItemData[] { Shotgun, ShellBox, Pistol, PistolMag, Medkit, Flashlight, Vest, ZipTies };

            Operators = new[] { viper, ghost };

            // ---- battle pass: three rewards ----
            Pass = new BattlePassData
            {
                passId = "BP_SEASON_1",
                passTitle = "SEASON 1: DESERT APOCALYPSE",
                bannerTexture = Art("art_PassBanner", 256, 64),
                passPrice = 1500,
                rewards = new List<BattlePassReward>
                {
                    new BattlePassReward { rewardId = "BP1_M4_TIGER", rewardName = "TIGER STRIPE M4", price = 500, skinId = "m4_tiger", weaponData = Rifle, indexNumber = 1 },
                    new BattlePassReward { rewardId = "BP1_VIPER_DESERT", rewardName = "DESERT HAWK", price = 800, skinId = "viper_desert", operatorData = viper, indexNumber = 2 },
                    new BattlePassReward { rewardId = "BP1_P226_GOLD", rewardName = "GOLD P226", price = 1200, skinId = "p226_gold", weaponData = Pistol, indexNumber = 3 }
                }
            };

            // ---- gacha banner: an operator skin, a weapon skin and an operator ----
            Banner = ScriptableObject.CreateInstance<GachaBannerData>();
            // The banner's skin ids must match ids created above: "ghost_night" and "ghost_base"
            // from Variant, and "m870_rust" from Weapon. The battle pass rewards follow the same
            // rule with "m4_tiger", "viper_desert" and "p226_gold".
            Banner.name = "Banner_Requisition";
            Banner.bannerTitle = "REQUISITION";
            Banner.bannerSubtitle = "NIGHT OPS SUPPLY DROP";
            Banner.bannerCoverArt = Art("art_BannerCover", 256, 128);
            Banner.spinCost = 1000;
            Banner.lootPool = new List<GachaItemEntry>
            {
                new GachaItemEntry { rewardName = "NIGHT OWL", rarity = SkinRarity.Legendary, rewardType = GachaRewardType.OperatorSkin, targetOperator = ghost, targetSkinId = "ghost_night" },
                new GachaItemEntry { rewardName = "RUST BUCKET M870", rarity = SkinRarity.Rare, rewardType = GachaRewardType.WeaponSkin, targetWeapon = Shotgun, targetSkinId = "m870_rust", previewIcon = Shotgun.skins[1].icon },
                new GachaItemEntry { rewardName = "OPERATOR GHOST", rarity = SkinRarity.Epic, rewardType = GachaRewardType.Operator, targetOperator = ghost, targetSkinId = "ghost_base" }
            };
        }
    }
}

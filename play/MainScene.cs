/*
 * Assembles the main scene from code when the engine loads build index 0. Program calls Register
 * before LoadScene(0), and Build then runs in a fixed order. It sets the render pipeline, makes
 * the inactive prefab holder and fills it through Content.Build, and builds the player prefab.
 * After that come the scene singletons, a menu camera, the NetworkManager with its menus, and the
 * world. Content.Build has to finish first, because the player prefab, the menus and the world all
 * read Content's static fields.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Highway.Play
{
    // The main scene (build index 0), built in code: prefabs under an inactive holder, the scene
    // singletons, the NetworkManager object with the menus, a menu camera and a small world.
    // Objects whose Awake reads inspector fields are built inactive, filled, then activated.
    public static class MainScene
    {
        public static void Register()
        {
            // The engine calls Build whenever scene 0 is loaded.
            Engine.RegisterScene(0, Build);
        }

        public static void Build()
        {
            // Installs a new Universal Render Pipeline asset before any camera or renderer is
            // created.
            GraphicsSettings.currentRenderPipeline = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();

            // Prefabs never wake: they sit under an inactive holder.
            GameObject prefabs = new GameObject("Prefabs");
            // Deactivated before Content.Build so that nothing added under it ever runs Awake.
            prefabs.SetActive(false);
            Content.Build(prefabs.transform);
            // Comes after Content.Build, since it reads Content.Operators[0] and Content.AllItems.
            GameObject player = BuildPlayerPrefab(prefabs.transform);

            // ---- scene singletons ----
            new GameObject("EconomyManager").AddComponent<EconomyManager>();
            new GameObject("LoadingScreen").AddComponent<LoadingScreen>();

            GameObject highway = Inactive("HighwayManager");
            highway.AddComponent<NetworkObject>();
            // enemyPrefab is assigned while the object is inactive, so HighwayManager.Awake
            // already sees it.
            highway.AddComponent<HighwayManager>().enemyPrefab = Content.EnemyPrefab;
            highway.SetActive(true);

            GameObject cycle = Inactive("DayNightCycle");
            // DayNightCycle.Awake copies startHour into LocalTime, so the value must be set before
            // SetActive(true).
            cycle.AddComponent<DayNightCycle>().startHour = 12f;
            cycle.SetActive(true);

            new GameObject("HighwayAtmosphere").AddComponent<HighwayAtmosphere>();

            // ---- menu camera (the local player makes its own camera and listener on spawn) ----
            GameObject cam = new GameObject("Main Camera");
            // The tag lets Camera.main find this camera.
            cam.tag = "MainCamera";
            cam.transform.position = new Vector3(0f, 1.7f, -4f);
            cam.AddComponent<Camera>();
            cam.AddComponent<AudioListener>();

            // ---- network manager and menus ----
            GameObject net = Inactive("NetworkManager");
            NetworkManager manager = net.AddComponent<NetworkManager>();
            net.AddComponent<UnityTransport>();
            NetworkMenu menu = net.AddComponent<NetworkMenu>();
            BattlePassUI pass = net.AddComponent<BattlePassUI>();
            GachaUI gacha = net.AddComponent<GachaUI>();
            // The player prefab sits under the inactive holder and carries a NetworkObject.
            manager.NetworkConfig.PlayerPrefab = player;
            menu.availableSkins = Content.Operators;
            menu.availableWeapons = Content.Weapons;
            menu.menuHoverSound = Content.Clip("ui_MenuHover", 0.1f);
            menu.menuClickSound = Content.Clip("ui_MenuClick", 0.1f);
            menu.menuBackgroundLoop = Content.Clip("music_MenuLoop", 30f);
            pass.battlePasses = new List<BattlePassData> { Content.Pass };
            pass.buySound = Content.Clip("ui_Buy", 0.3f);
            // The battle pass and gacha UIs share the menu's click and hover clip instances.
            pass.clickSound = menu.menuClickSound;
            pass.hoverSound = menu.menuHoverSound;
            gacha.allBanners = new[] { Content.Banner };
            gacha.buySound = Content.Clip("ui_GachaSpin", 0.5f);
            gacha.clickSound = menu.menuClickSound;
            gacha.hoverSound = menu.menuHoverSound;
            net.SetActive(true);

            BuildWorld();
        }

        private static GameObject Inactive(string name)
        {
            GameObject go = new GameObject(name);
            go.SetActive(false);
            return go;
        }

        private static void BuildWorld()
        {
            GameObject ground = new GameObject("Ground");
            // The box is centred at y = -0.5 with a height of 1, so its top is at y = 0. It spans
            // x from -30 to 30 and z from -100 to 2900.
            ground.transform.position = new Vector3(0f, -0.5f, 1400f);
            ground.AddComponent<BoxCollider>().size = new Vector3(60f, 1f, 3000f);

            // Faces the start so its loot drops towards the player.
            GameObject crate = Inactive("LootCrate");
            crate.layer = LayerMask.NameToLayer("Loot");
            crate.transform.position = new Vector3(3f, 0.5f, 8f);
            // A 180-degree turn about Y makes the crate face back toward the world origin.
            crate.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
            crate.AddComponent<BoxCollider>().size = Vector3.one;
            crate.AddComponent<NetworkObject>();
            // The crate uses the "Loot" layer, the same mask the inventory searches.
            LootContainer loot = crate.AddComponent<LootContainer>();
            loot.containerName = "Supply Crate";
            loot.items = new List<ItemData> { Content.RifleAmmo, Content.PistolMag, Content.Medkit, Content.Ration };
            crate.SetActive(true);

            // The clone is made without a parent, so unlike its source under the inactive holder
            // it is active.
            GameObject pickup = UnityEngine.Object.Instantiate(Content.Medkit.dropPrefab, new Vector3(-2f, 0.3f, 6f), Quaternion.identity);
            pickup.name = "Pickup_Medkit";
            // Sets the pickup's ammo to the Medkit's maxCapacity, which is 100.
            pickup.GetComponent<PickupItem>().ammo.Value = Content.Medkit.maxCapacity;

            GameObject vehicle = Inactive("Vehicle");
            vehicle.transform.position = new Vector3(5f, 0f, 25f);
            BoxCollider body = vehicle.AddComponent<BoxCollider>();
            body.center = new Vector3(0f, 0.75f, 0f);
            body.size = new Vector3(2f, 1.5f, 4.5f);
            // The AudioSource is added before VehicleAudio, and both are in place before the
            // object is activated.
            vehicle.AddComponent<AudioSource>();
            VehicleAudio va = vehicle.AddComponent<VehicleAudio>();
            va.engineClips = new[] { Content.Clip("vehicle_EngineIdle", 4f) };
            va.radioClips = new[] { Content.Clip("vehicle_Radio1", 6f), Content.Clip("vehicle_Radio2", 6f) };
            vehicle.SetActive(true);

            GameObject sign = new GameObject("Billboard");
            sign.transform.position = new Vector3(-6f, 3f, 30f);
            sign.AddComponent<SpriteRenderer>().sprite = Content.SpriteArt("art_Billboard", 256, 128, new Vector2(0.5f, 0.5f));
            sign.AddComponent<Billboard>();

            GameObject grass = new GameObject("Grass");
            grass.transform.position = new Vector3(2f, 0f, 5f);
            // The bottom-centre pivot plants the grass sprite on the ground at y = 0.
            grass.AddComponent<SpriteRenderer>().sprite = Content.SpriteArt("art_Grass", 32, 32, new Vector2(0.5f, 0f));
            grass.AddComponent<GrassBillboard>();
        }

        private static AudioClip[] ClipsFor(Type enumType, string prefix)
        {
            // Enum.GetNames returns names in value order, so clips[i] follows the enum's
            // declaration order. A UISound name such as "Click" would give a clip "ui_Click".
            string[] names = Enum.GetNames(enumType);
            AudioClip[] clips = new AudioClip[names.Length];
            for (int i = 0; i < names.Length; i++) clips[i] = Content.Clip(prefix + names[i], 0.3f);
            return clips;
        }

        private static GameObject BuildPlayerPrefab(Transform prefabs)
        {
            GameObject player = new GameObject("Player");
            player.transform.SetParent(prefabs, false);
            // The "Player" layer must exist. The child visuals below copy it.
            player.layer = LayerMask.NameToLayer("Player");

            CharacterController cc = player.AddComponent<CharacterController>();
            cc.height = 2f;
            cc.radius = 0.35f;
            // The controller spans y = 0 to 2, the same as the enemy capsule and the 2-unit body
            // sprite.
            cc.center = new Vector3(0f, 1f, 0f);
            player.AddComponent<NetworkObject>();
            player.AddComponent<PlayerController>();
            player.AddComponent<PlayerCombat>();
            // PlayerSkinManager requires TacticalInventoryUI, which requires TacticalShopUI.
            TacticalShopUI shop = player.AddComponent<TacticalShopUI>();
            TacticalInventoryUI inv = player.AddComponent<TacticalInventoryUI>();
            PlayerSkinManager skins = player.AddComponent<PlayerSkinManager>();
            player.AddComponent<TacticalModUI>();
            PlayerWeaponViewModel view = player.AddComponent<PlayerWeaponViewModel>();
            player.AddComponent<PlayerHUD>();
            PlayerSoundManager sounds = player.AddComponent<PlayerSoundManager>();
            player.AddComponent<MatchDebriefManager>();

            GameObject visual = new GameObject("VisualSprite");
            visual.layer = player.layer;
            visual.transform.SetParent(player.transform, false);
            SpriteRenderer body = visual.AddComponent<SpriteRenderer>();
            // The default body is VIPER's standard skin, the first operator's skins[0] sprite.
            body.sprite = Content.Operators[0].skinSprite;

            GameObject weapon = new GameObject("WeaponVisual");
            weapon.layer = player.layer;
            weapon.transform.SetParent(visual.transform, false);
            weapon.transform.localPosition = new Vector3(0.2f, 0.5f, -0.01f);
            SpriteRenderer weaponSr = weapon.AddComponent<SpriteRenderer>();
            // One sorting order above the body, so the weapon sprite draws in front of it.
            weaponSr.sortingOrder = body.sortingOrder + 1;

            skins.availableSkins = Content.Operators;
            skins.playerSpriteRenderer = body;
            skins.weaponSpriteRenderer = weaponSr;
            skins.weaponTransform = weapon.transform;

            // A new list is made, so adding or removing entries in the inventory's list leaves
            // Content.AllItems unchanged.
            inv.allGameItems = new List<ItemData>(Content.AllItems);
            inv.defaultAmmoBoxData = Content.RifleAmmo;
            // Matches the "Loot" layer used by pickups and the supply crate.
            inv.pickupLayer = LayerMask.GetMask("Loot");

            shop.tabs = new List<ShopTab>
            {
                new ShopTab { name = "AMMO", entries = new List<ShopEntry>
                {
                    new ShopEntry { itemData = Content.RifleAmmo },
                    new ShopEntry { itemData = Content.PistolAmmo, quantity = 2, overrideAutoPrice = true, price = 140 },
                    new ShopEntry { itemData = Content.ShellBox },
                    new ShopEntry { itemData = Content.RifleMag }
                } },
                new ShopTab { name = "MEDICAL", entries = new List<ShopEntry>
                {
                    new ShopEntry { itemData = Content.Medkit },
                    new ShopEntry { itemData = Content.Ration, quantity = 3 }
                } },
                new ShopTab { name = "GEAR", entries = new List<ShopEntry>
                {
                    new ShopEntry { itemData = Content.Grenade },
                    new ShopEntry { itemData = Content.Helmet },
                    new ShopEntry { itemData = Content.Vest },
                    new ShopEntry { itemData = Content.Sight },
                    new ShopEntry { itemData = Content.Flashlight },
                    new ShopEntry { itemData = Content.ZipTies }
                } }
            };

            view.muzzleFlashSprite = Content.SpriteArt("fx_MuzzleFlash", 32, 32, new Vector2(0.5f, 0.5f));

            sounds.uiClips = ClipsFor(typeof(PlayerSoundManager.UISound), "ui_");
            sounds.actionClips = ClipsFor(typeof(PlayerSoundManager.ActionSound), "action_");
            sounds.voiceClips = ClipsFor(typeof(PlayerSoundManager.VoiceType), "voice_");
            // Two footstep clips, separate from the enum-driven sets above.
            sounds.footstepClips = new[] { Content.Clip("step_Asphalt1", 0.25f), Content.Clip("step_Asphalt2", 0.25f) };

            return player;
        }
    }
}

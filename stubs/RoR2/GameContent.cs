// Stand-in for the game (RoR2): the content set-up (blank-art prefabs, definitions, catalog and asset-key registration). Written from the plug-ins' calls; not the game's code.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2.CharacterAI;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    /// <summary>
    /// Builds the game's content with blank art and registers it: buffs, items, equipment, scenes, the game's own
    /// strings, every asset key and legacy path the plug-ins load, the Engineer with its skill families and skins,
    /// the Engineer turret (skinned model with Head and Base bones), and the masters and bodies the plug-ins and
    /// tests name (monsters, a champion, drones, a gunner turret, the survivors' monster masters).
    /// </summary>
    public static class GameContent
    {
        private enum Locomotion { Walker, Flyer, Stationary }

        private sealed class BodySpec
        {
            public string bodyName;
            public string nameToken;
            public string displayName;
            public float maxHealth = 100f;
            public float armor;
            public float damage = 12f;
            public float moveSpeed = 7f;
            public float radius = 1f;
            public Locomotion locomotion = Locomotion.Walker;
            public bool champion;
            public bool survivor;
            public bool skinned;
            public PrimitiveType shape = PrimitiveType.Capsule;
            public Vector3 modelScale = Vector3.one;
            public SkillFamily[] families = new SkillFamily[4];
        }

        private static bool registered;
        private static readonly Dictionary<PrimitiveType, Mesh> primitiveMeshes = new Dictionary<PrimitiveType, Mesh>();

        /// <summary>Host: builds and registers all content; later calls do nothing.</summary>
        public static void Register()
        {
            if (registered) return;
            registered = true;

            RegisterBuffs();
            RegisterItems();
            RegisterEquipment();
            RegisterScenes();
            RegisterEffectsAndMaterials();
            RegisterRadarTower();
            RegisterEngineer();
            RegisterCharacters();
        }

        // ---------------------------------------------------------------- definitions

        private static void RegisterBuffs()
        {
            RoR2Content.Buffs.HiddenInvincibility = NewBuff("HiddenInvincibility", false, false, false);
            NewBuff("AffixRed", false, false, true);
            NewBuff("AffixWhite", false, false, true);
            NewBuff("AffixBlue", false, false, true);
            NewBuff("AffixHaunted", false, false, true);
            NewBuff("Slow50", false, true, false);
        }

        private static BuffDef NewBuff(string name, bool canStack, bool isDebuff, bool isElite)
        {
            BuffDef def = ScriptableObject.CreateInstance<BuffDef>();
            def.name = name;
            def.canStack = canStack;
            def.isDebuff = isDebuff;
            def.isElite = isElite;
            BuffCatalog.Register(def);
            return def;
        }

        private static void RegisterItems()
        {
            RoR2Content.Items.BoostHp = NewItem("BoostHp", ItemTier.NoTier);
            RoR2Content.Items.BoostDamage = NewItem("BoostDamage", ItemTier.NoTier);
            RoR2Content.Items.BoostAttackSpeed = NewItem("BoostAttackSpeed", ItemTier.NoTier);
            RoR2Content.Items.AdaptiveArmor = NewItem("AdaptiveArmor", ItemTier.NoTier);

            NewItem("Syringe", ItemTier.Tier1);
            NewItem("Hoof", ItemTier.Tier1);
            NewItem("Missile", ItemTier.Tier2);
            NewItem("Behemoth", ItemTier.Tier3);

            NewItem("FreeChest", ItemTier.Tier1);
            NewItem("TreasureCache", ItemTier.Tier1);
            NewItem("TreasureCacheVoid", ItemTier.Tier1);
            NewItem("ExtraLife", ItemTier.Tier3);
            NewItem("ExtraLifeVoid", ItemTier.Tier3);
            NewItem("RegeneratingScrap", ItemTier.Tier2);
            NewItem("RegeneratingScrapConsumed", ItemTier.NoTier);
            NewItem("ScrapWhite", ItemTier.Tier1);
            NewItem("ScrapGreen", ItemTier.Tier2);
            NewItem("ScrapRed", ItemTier.Tier3);
            NewItem("ScrapYellow", ItemTier.Boss);
            DLC1Content.Items.GummyCloneIdentifier = NewItem("GummyCloneIdentifier", ItemTier.NoTier);
            NewItem("MinionLeash", ItemTier.NoTier);
            NewItem("TeleportWhenOob", ItemTier.NoTier);
            NewItem("CaptainDefenseMatrix", ItemTier.Tier3);
            NewItem("TeleportOnLowHealth", ItemTier.Tier2);
        }

        private static ItemDef NewItem(string name, ItemTier tier)
        {
            ItemDef def = ScriptableObject.CreateInstance<ItemDef>();
            def.name = name;
            def.tier = tier;
            ItemCatalog.Register(def);
            return def;
        }

        private static void RegisterEquipment()
        {
            RoR2Content.Equipment.AffixRed = NewEquipment("AffixRed", "AffixRed");
            RoR2Content.Equipment.AffixWhite = NewEquipment("AffixWhite", "AffixWhite");
            RoR2Content.Equipment.AffixBlue = NewEquipment("AffixBlue", "AffixBlue");
            RoR2Content.Equipment.AffixHaunted = NewEquipment("AffixHaunted", "AffixHaunted");
            NewEquipment("CommandMissile", null);
        }

        private static EquipmentDef NewEquipment(string name, string passiveBuffName)
        {
            EquipmentDef def = ScriptableObject.CreateInstance<EquipmentDef>();
            def.name = name;
            if (passiveBuffName != null) def.passiveBuffDef = BuffCatalog.GetBuffDef(BuffCatalog.FindBuffIndex(passiveBuffName));
            EquipmentCatalog.Register(def);
            return def;
        }

        private static void RegisterScenes()
        {
            foreach (string scene in new[] { "golemplains", "blackbeach", "foggyswamp", "bazaar", "arena", "goldshores", "mysteryspace" })
            {
                SceneCatalog.Register(scene);
            }
        }

        // ---------------------------------------------------------------- assets

        private static void RegisterEffectsAndMaterials()
        {
            GameObject teleportOutBoom = NewPrefabRoot("TeleportOutBoom");
            FinishPrefab(teleportOutBoom);
            RegisterAsset(teleportOutBoom, "RoR2/Base/Common/VFX/TeleportOutBoom.prefab", "Prefabs/Effects/TeleportOutBoom");

            GameObject healEffect = NewPrefabRoot("HealEffect");
            FinishPrefab(healEffect);
            RegisterAsset(healEffect, "RoR2/Base/Common/VFX/HealEffect.prefab", "Prefabs/Effects/HealEffect");

            Material blueprints = NewMaterial("matBlueprintsOk", new Color(0.3f, 0.8f, 1f, 0.5f));
            RegisterAsset(blueprints, "RoR2/Base/Common/VFX/matBlueprintsOk.mat", "Materials/matBlueprintsOk");

            // The bubble shield: a projectile whose state machine holds the Deployed state; it times out, and
            // blinks before it does. Its visual starts switched off.
            GameObject shield = NewPrefabRoot("EngiBubbleShield");
            shield.AddComponent<ProjectileController>();
            shield.AddComponent<TeamFilter>();
            EntityStateMachine shieldMachine = shield.AddComponent<EntityStateMachine>();
            shieldMachine.customName = "Main";
            shieldMachine.initialStateType = new SerializableEntityStateType(typeof(EntityStates.Engi.EngiBubbleShield.Deployed));
            shieldMachine.mainStateType = new SerializableEntityStateType(typeof(EntityStates.Engi.EngiBubbleShield.Deployed));
            GameObject shieldVisual = AddVisual(shield.transform, "ActiveVisual", PrimitiveType.Sphere, NewMaterial("matEngiBubbleShield", new Color(0.5f, 0.8f, 1f, 0.3f)), Vector3.zero, Vector3.one * 20f);
            shieldVisual.SetActive(false);
            GameObject shieldCollision = NewChild(shield.transform, "Collision");
            shieldCollision.AddComponent<HurtBox>();
            DestroyOnTimer shieldTimer = shield.AddComponent<DestroyOnTimer>();
            shieldTimer.duration = 15f;
            BeginRapidlyActivatingAndDeactivating blink = shield.AddComponent<BeginRapidlyActivatingAndDeactivating>();
            blink.delayBeforeBeginningBlinking = 12f;
            blink.blinkFrequency = 10f;
            blink.blinkingRootObject = shieldVisual;
            FinishPrefab(shield);
            RegisterAsset(shield, "RoR2/Base/Engi/EngiBubbleShield.prefab", "Prefabs/Projectiles/EngiBubbleShield");

            // The mushroom ward: a root with its range indicator (a unit sphere, scaled to the radius by users).
            GameObject ward = NewPrefabRoot("MushroomWard");
            AddVisual(ward.transform, "Indicator", PrimitiveType.Sphere, NewMaterial("matMushroomWardIndicator", new Color(0.4f, 1f, 0.4f, 0.2f)), Vector3.zero, Vector3.one * 2f);
            FinishPrefab(ward);
            RegisterAsset(ward, "RoR2/Base/Mushroom/MushroomWard.prefab", null);
        }

        private static void RegisterRadarTower()
        {
            Material metal = NewMaterial("matRadarTower", new Color(0.35f, 0.37f, 0.4f));
            RegisterAsset(metal, "RoR2/Base/RadarTower/matRadarTower.mat", null);

            // The radar tower: a base, mast and dish under the model root, plus a purchase symbol and a cost
            // hologram as interactables have.
            GameObject tower = NewPrefabRoot("RadarTower");
            GameObject model = NewChild(tower.transform, "mdlRadarTower");
            AddVisual(model.transform, "RadarTowerBase", PrimitiveType.Cube, metal, new Vector3(0f, 1.5f, 0f), new Vector3(2f, 3f, 2f));
            AddVisual(model.transform, "RadarTowerMast", PrimitiveType.Cylinder, metal, new Vector3(0f, 5f, 0f), new Vector3(0.4f, 2f, 0.4f));
            AddVisual(model.transform, "RadarDish", PrimitiveType.Sphere, metal, new Vector3(0f, 7.5f, 0.3f), new Vector3(2.5f, 2.5f, 0.6f));
            Material symbolMaterial = NewMaterial("matPurchaseSymbol", new Color(1f, 0.9f, 0.3f));
            AddVisual(model.transform, "PurchaseSymbol", PrimitiveType.Quad, symbolMaterial, new Vector3(0f, 9.5f, 0f), Vector3.one);
            AddVisual(model.transform, "CostHologram", PrimitiveType.Quad, symbolMaterial, new Vector3(0f, 10.5f, 0f), Vector3.one);
            ModelLocator locator = tower.AddComponent<ModelLocator>();
            locator.modelTransform = model.transform;
            locator.modelBaseTransform = tower.transform;
            PurchaseInteraction purchase = tower.AddComponent<PurchaseInteraction>();
            purchase.displayNameToken = "RADAR_TOWER_NAME";
            purchase.contextToken = "RADAR_TOWER_CONTEXT";
            purchase.costType = CostTypeIndex.Money;
            purchase.cost = 0;
            FinishPrefab(tower);
            RegisterAsset(tower, "RoR2/Base/RadarTower/RadarTower.prefab", null);

            SpawnCard card = ScriptableObject.CreateInstance<SpawnCard>();
            card.name = "iscRadarTower";
            card.prefab = tower;
            RegisterAsset(card, "RoR2/Base/RadarTower/iscRadarTower.asset", null);
        }

        // ---------------------------------------------------------------- the Engineer and the turret

        private static void RegisterEngineer()
        {
            // The vanilla turret skill, with a 128x128 icon of distinguishable pixels: red rises with x, green
            // with y, blue alternates in 16-pixel checks.
            var iconTexture = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            iconTexture.name = "texEngiTurretSkillIcon";
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    float checker = ((x / 16) + (y / 16)) % 2 == 0 ? 0.2f : 0.8f;
                    iconTexture.SetPixel(x, y, new Color(x / 127f, y / 127f, checker, 1f));
                }
            }
            iconTexture.Apply();
            Sprite icon = Sprite.Create(iconTexture, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f));
            icon.name = "texEngiTurretSkillIcon";

            // Each skill here activates the Idle state, so using it does nothing, unlike the
            // game's skills, which each enter their own attack or placement state.
            SkillDef placeTurret = NewSkill("EngiBodyPlaceTurret", "ENGI_SPECIAL_NAME", "Weapon", 2, 30f);
            placeTurret.icon = icon;
            placeTurret.isCombatSkill = false;
            RegisterAsset(placeTurret, "RoR2/Base/Engi/EngiBodyPlaceTurret.asset", "SkillDefs/EngiBody/EngiBodyPlaceTurret");

            // Every family here holds the one variant NewFamily gives it, unlike the game, where
            // the Engineer's families also offer alternate skills.
            SkillFamily primary = NewFamily("EngiBodyPrimaryFamily", NewSkill("EngiBodyFireGrenade", "ENGI_PRIMARY_NAME", "Weapon", 1, 0f));
            SkillFamily secondary = NewFamily("EngiBodySecondaryFamily", NewSkill("EngiBodyPlaceMine", "ENGI_SECONDARY_NAME", "Weapon", 4, 8f));
            SkillFamily utility = NewFamily("EngiBodyUtilityFamily", NewSkill("EngiBodyPlaceBubbleShield", "ENGI_UTILITY_NAME", "Weapon", 1, 25f));
            SkillFamily special = NewFamily("EngiBodySpecialFamily", placeTurret);

            // The turret first, since the Engineer's skins name turret skins as minion replacements.
            SkinDef turretDefault = NewSkin("skinEngiTurretDefault");
            SkinDef turretAlt = NewSkin("skinEngiTurretAlt");
            GameObject turretBody = BuildTurretBody(turretDefault, turretAlt);
            BuildMaster("EngiTurretMaster", turretBody, SkillSlot.Primary);

            GameObject engiBody = BuildBody(new BodySpec
            {
                bodyName = "EngiBody",
                nameToken = "ENGI_BODY_NAME",
                displayName = "Engineer",
                maxHealth = 130f,
                survivor = true,
                families = new[] { primary, secondary, utility, special }
            }, out Transform engiModel);
            // Skins: 0 default, 1 alt (no turret replacement), 2 with a replacement turret skin at index 1,
            // 3 another without replacement.
            SkinDef engiReplacing = NewSkin("skinEngiAltColossus");
            engiReplacing.minionSkinReplacements = new[]
            {
                new SkinDef.MinionSkinReplacement { minionBodyPrefab = turretBody, minionSkin = turretAlt }
            };
            ModelSkinController engiSkins = engiModel.gameObject.AddComponent<ModelSkinController>();
            engiSkins.skins = new[] { NewSkin("skinEngiDefault"), NewSkin("skinEngiAlt"), engiReplacing, NewSkin("skinEngiExtra") };
            FinishPrefab(engiBody);
            BodyCatalog.Register(engiBody);
            RegisterAsset(engiBody, "RoR2/Base/Engi/EngiBody.prefab", "Prefabs/CharacterBodies/EngiBody");
            BuildMaster("EngiMonsterMaster", engiBody, SkillSlot.Primary);
        }

        /// <summary>
        /// The Engineer turret: stationary, a primary only, and a skinned model whose eight bones are ROOT > Base >
        /// (Head > Barrel, four legs).
        /// </summary>
        private static GameObject BuildTurretBody(SkinDef turretDefault, SkinDef turretAlt)
        {
            SkillFamily turretPrimary = NewFamily("EngiTurretBodyPrimaryFamily", NewSkill("EngiTurretBodyFireBeam", "ENGI_TURRET_PRIMARY_NAME", "Weapon", 1, 0f));
            GameObject body = BuildBody(new BodySpec
            {
                bodyName = "EngiTurretBody",
                nameToken = "ENGI_TURRET_BODY_NAME",
                displayName = "Engineer Turret",
                maxHealth = 130f,
                moveSpeed = 0f,
                locomotion = Locomotion.Stationary,
                shape = PrimitiveType.Cube,
                families = new[] { turretPrimary, null, null, null }
            }, out Transform model);

            // The skinned mesh replaces the plain mesh BuildBody made.
            foreach (MeshRenderer plain in model.GetComponentsInChildren<MeshRenderer>(true)) UnityEngine.Object.DestroyImmediate(plain.gameObject);

            GameObject armature = NewChild(model, "EngiTurretArmature");
            GameObject root = NewChild(armature.transform, "ROOT");
            GameObject baseBone = NewChild(root.transform, "Base");
            baseBone.transform.localPosition = new Vector3(0f, 0.3f, 0f);
            GameObject head = NewChild(baseBone.transform, "Head");
            head.transform.localPosition = new Vector3(0f, 0.6f, 0f);
            GameObject barrel = NewChild(head.transform, "Barrel");
            barrel.transform.localPosition = new Vector3(0f, 0f, 0.5f);
            var bones = new List<Transform> { root.transform, baseBone.transform, head.transform, barrel.transform };
            string[] legs = { "Leg.FL", "Leg.FR", "Leg.BL", "Leg.BR" };
            for (int i = 0; i < legs.Length; i++)
            {
                GameObject leg = NewChild(baseBone.transform, legs[i]);
                leg.transform.localPosition = new Vector3((i % 2 == 0 ? -0.4f : 0.4f), -0.2f, (i < 2 ? 0.4f : -0.4f));
                bones.Add(leg.transform);
            }

            GameObject meshObject = NewChild(model, "EngiTurretMesh");
            SkinnedMeshRenderer skinned = meshObject.AddComponent<SkinnedMeshRenderer>();
            skinned.sharedMesh = PrimitiveMesh(PrimitiveType.Cube);
            skinned.sharedMaterial = NewMaterial("matEngiTurret", new Color(0.85f, 0.75f, 0.3f));
            skinned.bones = bones.ToArray();
            skinned.rootBone = root.transform;

            ModelSkinController skins = model.gameObject.AddComponent<ModelSkinController>();
            skins.skins = new[] { turretDefault, turretAlt };
            FinishPrefab(body);
            BodyCatalog.Register(body);
            return body;
        }

        // ---------------------------------------------------------------- other characters

        private static void RegisterCharacters()
        {
            Monster("LemurianMaster", new BodySpec { bodyName = "LemurianBody", nameToken = "LEMURIAN_BODY_NAME", displayName = "Lemurian", maxHealth = 80f });
            Monster("GolemMaster", new BodySpec { bodyName = "GolemBody", nameToken = "GOLEM_BODY_NAME", displayName = "Stone Golem", maxHealth = 480f, armor = 20f, moveSpeed = 6f, radius = 1.5f, modelScale = new Vector3(1.5f, 2f, 1.5f) });
            Monster("TitanMaster", new BodySpec { bodyName = "TitanBody", nameToken = "TITAN_BODY_NAME", displayName = "Stone Titan", maxHealth = 2100f, armor = 20f, moveSpeed = 5f, radius = 4f, champion = true, modelScale = new Vector3(4f, 8f, 4f) });

            Monster("Drone1Master", new BodySpec { bodyName = "Drone1Body", nameToken = "DRONE_GUNNER_BODY_NAME", displayName = "Gunner Drone", maxHealth = 150f, moveSpeed = 17f, locomotion = Locomotion.Flyer, shape = PrimitiveType.Sphere });
            Monster("MegaDroneMaster", new BodySpec { bodyName = "MegaDroneBody", nameToken = "DRONE_MEGA_BODY_NAME", displayName = "TC-280 Prototype", maxHealth = 900f, moveSpeed = 17f, radius = 2f, locomotion = Locomotion.Flyer, shape = PrimitiveType.Sphere, modelScale = Vector3.one * 2f });
            Monster("DroneBackupMaster", new BodySpec { bodyName = "BackupDroneBody", nameToken = "DRONE_BACKUP_BODY_NAME", displayName = "Strike Drone", maxHealth = 100f, moveSpeed = 17f, locomotion = Locomotion.Flyer, shape = PrimitiveType.Sphere });
            Monster("Turret1Master", new BodySpec { bodyName = "Turret1Body", nameToken = "TURRET1_BODY_NAME", displayName = "Gunner Turret", maxHealth = 300f, moveSpeed = 0f, locomotion = Locomotion.Stationary, shape = PrimitiveType.Cube, skinned = true });

            string[,] survivors =
            {
                { "CommandoMonsterMaster", "CommandoBody", "Commando" },
                { "HuntressMonsterMaster", "HuntressBody", "Huntress" },
                { "Bandit2MonsterMaster", "Bandit2Body", "Bandit" },
                { "ToolbotMonsterMaster", "ToolbotBody", "MUL-T" },
                { "MageMonsterMaster", "MageBody", "Artificer" },
                { "MercMonsterMaster", "MercBody", "Mercenary" },
                { "TreebotMonsterMaster", "TreebotBody", "REX" },
                { "LoaderMonsterMaster", "LoaderBody", "Loader" },
                { "CrocoMonsterMaster", "CrocoBody", "Acrid" },
                { "CaptainMonsterMaster", "CaptainBody", "Captain" },
                { "RailgunnerMonsterMaster", "RailgunnerBody", "Railgunner" },
                { "VoidSurvivorMonsterMaster", "VoidSurvivorBody", "Void Fiend" },
                { "SeekerMonsterMaster", "SeekerBody", "Seeker" },
                { "ChefMonsterMaster", "ChefBody", "CHEF" },
                { "FalseSonMonsterMaster", "FalseSonBody", "False Son" }
            };
            for (int i = 0; i < survivors.GetLength(0); i++)
            {
                string bodyName = survivors[i, 1];
                string token = bodyName.Substring(0, bodyName.Length - 4).ToUpperInvariant() + "_BODY_NAME";
                SkillFamily primary = NewFamily(bodyName + "PrimaryFamily", NewSkill(bodyName + "Primary", token.Replace("_BODY_NAME", "_PRIMARY_NAME"), "Weapon", 1, 0f));
                // Each survivor's monster master gets a body with only a primary skill and 110
                // maximum health, unlike the game, where these bodies carry all four skill slots
                // and different base health per survivor.
                Monster(survivors[i, 0], new BodySpec
                {
                    bodyName = bodyName,
                    nameToken = token,
                    displayName = survivors[i, 2],
                    maxHealth = 110f,
                    survivor = true,
                    families = new[] { primary, null, null, null }
                });
            }
        }

        private static void Monster(string masterName, BodySpec spec)
        {
            GameObject body = BuildBody(spec, out _);
            FinishPrefab(body);
            BodyCatalog.Register(body);
            BuildMaster(masterName, body, spec.families[0] != null ? SkillSlot.Primary : SkillSlot.None);
        }

        // ---------------------------------------------------------------- builders

        /// <summary>
        /// A body prefab (not yet finished): CharacterBody, HealthComponent, TeamComponent, InputBankTest, a motor
        /// by locomotion, "Body" and "Weapon" state machines, CharacterDeathBehavior, SkillLocator with a
        /// GenericSkill per given family, and ModelBase > mdl model (CharacterModel, HurtBoxGroup, a mesh and a
        /// HurtBox child) found through ModelLocator.
        /// </summary>
        private static GameObject BuildBody(BodySpec spec, out Transform modelTransform)
        {
            GameObject root = NewPrefabRoot(spec.bodyName);
            CharacterBody body = root.AddComponent<CharacterBody>();
            body.baseNameToken = spec.nameToken;
            body.baseMaxHealth = spec.maxHealth;
            body.baseArmor = spec.armor;
            body.baseDamage = spec.damage;
            body.baseMoveSpeed = spec.moveSpeed;
            body.radius = spec.radius;
            body.isChampion = spec.champion;
            body.isFlying = spec.locomotion == Locomotion.Flyer;
            Language.AddGameString(spec.nameToken, spec.displayName);

            HealthComponent health = root.AddComponent<HealthComponent>();
            root.AddComponent<TeamComponent>();
            root.AddComponent<InputBankTest>();
            if (spec.locomotion == Locomotion.Walker) root.AddComponent<CharacterMotor>();
            if (spec.locomotion == Locomotion.Flyer)
            {
                root.AddComponent<Rigidbody>();
                root.AddComponent<RigidbodyMotor>();
            }
            if (spec.survivor) root.AddComponent<Interactor>();

            EntityStateMachine bodyMachine = root.AddComponent<EntityStateMachine>();
            bodyMachine.customName = "Body";
            EntityStateMachine weaponMachine = root.AddComponent<EntityStateMachine>();
            weaponMachine.customName = "Weapon";
            CharacterDeathBehavior death = root.AddComponent<CharacterDeathBehavior>();
            death.deathStateMachine = bodyMachine;
            death.deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));

            SkillLocator locator = root.AddComponent<SkillLocator>();
            GenericSkill[] slots = new GenericSkill[4];
            for (int i = 0; i < 4; i++)
            {
                SkillFamily family = spec.families[i];
                if (family == null) continue;
                slots[i] = root.AddComponent<GenericSkill>();
                slots[i].InitSlot(family, family.variants.Length > 0 ? family.variants[0].skillDef : null);
            }
            locator.primary = slots[0];
            locator.secondary = slots[1];
            locator.utility = slots[2];
            locator.special = slots[3];

            GameObject modelBase = NewChild(root.transform, "ModelBase");
            string modelName = "mdl" + spec.bodyName.Substring(0, spec.bodyName.Length - 4);
            GameObject model = NewChild(modelBase.transform, modelName);
            model.AddComponent<CharacterModel>();
            AddVisual(model.transform, modelName + "Mesh", spec.shape, NewMaterial("mat" + modelName.Substring(3), new Color(0.6f, 0.6f, 0.65f)), new Vector3(0f, spec.modelScale.y * 0.5f, 0f), spec.modelScale, spec.skinned);
            HurtBoxGroup group = model.AddComponent<HurtBoxGroup>();
            GameObject hurtBoxObject = NewChild(model.transform, "HurtBox");
            hurtBoxObject.transform.localPosition = new Vector3(0f, spec.modelScale.y * 0.5f, 0f);
            HurtBox hurtBox = hurtBoxObject.AddComponent<HurtBox>();
            hurtBox.healthComponent = health;
            hurtBox.hurtBoxGroup = group;
            group.hurtBoxes = new[] { hurtBox };

            ModelLocator modelLocator = root.AddComponent<ModelLocator>();
            modelLocator.modelTransform = model.transform;
            modelLocator.modelBaseTransform = modelBase.transform;

            modelTransform = model.transform;
            return root;
        }

        /// <summary>A master prefab for the body: CharacterMaster, Inventory, MinionOwnership, BaseAI and a skill driver.</summary>
        private static GameObject BuildMaster(string masterName, GameObject bodyPrefab, SkillSlot driverSlot)
        {
            GameObject root = NewPrefabRoot(masterName);
            CharacterMaster master = root.AddComponent<CharacterMaster>();
            master.bodyPrefab = bodyPrefab;
            master.teamIndex = TeamIndex.Monster;
            root.AddComponent<Inventory>();
            root.AddComponent<MinionOwnership>();
            root.AddComponent<BaseAI>();
            AISkillDriver driver = root.AddComponent<AISkillDriver>();
            driver.customName = driverSlot == SkillSlot.None ? "ChaseEnemy" : "AttackEnemy";
            driver.skillSlot = driverSlot;
            driver.moveTargetType = AISkillDriver.TargetType.CurrentEnemy;
            driver.movementType = AISkillDriver.MovementType.ChaseMoveTarget;
            driver.aimType = AISkillDriver.AimType.AtMoveTarget;
            FinishPrefab(root);
            MasterCatalog.Register(root);
            return root;
        }

        private static SkillDef NewSkill(string skillName, string nameToken, string machineName, int maxStock, float rechargeInterval)
        {
            SkillDef def = ScriptableObject.CreateInstance<SkillDef>();
            def.name = skillName;
            def.skillName = skillName;
            def.skillNameToken = nameToken;
            def.activationState = new SerializableEntityStateType(typeof(Idle));
            def.activationStateMachineName = machineName;
            def.baseMaxStock = maxStock;
            def.baseRechargeInterval = rechargeInterval;
            def.fullRestockOnAssign = true;
            SkillCatalog.Register(def);
            return def;
        }

        /// <summary>
        /// Builds a family with exactly one variant, whose viewable node is keyed by the skill's
        /// name token; a family here therefore never offers alternate skills to choose from.
        /// </summary>
        private static SkillFamily NewFamily(string name, SkillDef skillDef)
        {
            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = name;
            family.variants = new[]
            {
                new SkillFamily.Variant { skillDef = skillDef, viewableNode = new ViewablesCatalog.Node(skillDef.skillNameToken, false) }
            };
            return family;
        }

        private static SkinDef NewSkin(string name)
        {
            SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = name;
            return skin;
        }

        private static Material NewMaterial(string name, Color color)
        {
            var material = new Material(Shader.Find("Standard"));
            material.name = name;
            material.color = color;
            return material;
        }

        /// <summary>A prefab root under construction: inactive, so nothing on it wakes up before it is marked.</summary>
        private static GameObject NewPrefabRoot(string name)
        {
            var root = new GameObject(name);
            root.SetActive(false);
            return root;
        }

        private static GameObject NewChild(Transform parent, string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent, false);
            return child;
        }

        /// <summary>A child with a primitive's mesh and the given material (no collider), on a skinned renderer when asked.</summary>
        private static GameObject AddVisual(Transform parent, string name, PrimitiveType shape, Material material, Vector3 localPosition, Vector3 localScale, bool skinned = false)
        {
            GameObject visual = NewChild(parent, name);
            visual.transform.localPosition = localPosition;
            visual.transform.localScale = localScale;
            visual.AddComponent<MeshFilter>().sharedMesh = PrimitiveMesh(shape);
            Renderer renderer = skinned ? visual.AddComponent<SkinnedMeshRenderer>() : visual.AddComponent<MeshRenderer>();
            if (skinned) ((SkinnedMeshRenderer)renderer).sharedMesh = PrimitiveMesh(shape);
            renderer.sharedMaterial = material;
            return visual;
        }

        private static Mesh PrimitiveMesh(PrimitiveType shape)
        {
            if (primitiveMeshes.TryGetValue(shape, out Mesh mesh)) return mesh;
            GameObject temp = GameObject.CreatePrimitive(shape);
            mesh = temp.GetComponent<MeshFilter>().sharedMesh;
            UnityEngine.Object.DestroyImmediate(temp);
            primitiveMeshes[shape] = mesh;
            return mesh;
        }

        /// <summary>Marks the object as a prefab asset, then switches it on (prefabs get no life cycle).</summary>
        private static void FinishPrefab(GameObject root)
        {
            Host.MarkPrefab(root);
            root.SetActive(true);
        }

        private static void RegisterAsset(UnityEngine.Object asset, string addressableKey, string legacyPath)
        {
            if (addressableKey != null) Addressables.Register(addressableKey, asset);
            if (legacyPath != null) LegacyResourcesAPI.Register(legacyPath, asset);
        }
    }
}

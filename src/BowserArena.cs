/*
 * Builds a single-module lava arena under the level generator's LevelParent and reports what it
 * made in a BowserArenaInfo. Build first clears LevelParent's children and creates the shared
 * materials once. It then makes a root, a module with a large trigger room volume, and calls each
 * Build helper in turn with the module transform as the parent. Because the module sits at the
 * root's origin unrotated, module-local and root-local coordinates are the same. As they run, the
 * helpers fill in the info: lava material, flicker lights, spawn world positions and, last, the
 * boss holder. The six materials are static, so every later build reuses the ones made by the
 * first.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace Alranix.REPO.Bowser
{
    internal static class BowserArena
    {
        /// <summary>
        /// Radius of the walkable disc in local units. The disc cylinder is scaled to twice this
        /// because a Unity cylinder primitive is 1 unit across at unit scale.
        /// </summary>
        public const float PlatformRadius = 15.5f;
        /// <summary>
        /// Distance from platform height down to the lava; LavaY, the lava layers and the pillar
        /// bases are all offset by it.
        /// </summary>
        public const float LavaDepth = 2.2f;

        /// <summary>
        /// Shared by every build and created once by EnsureMaterials; _rockMat also serves as the
        /// already-created flag.
        /// </summary>
        private static Material _rockMat;
        private static Material _rockDarkMat;
        private static Material _lavaMat;
        private static Material _lavaDeepMat;
        private static Material _crackMat;
        private static Material _emberMat;

        /// <summary>
        /// Parents everything under generator.LevelParent and returns the filled info; the caller
        /// owns the returned holder and lights.
        /// </summary>
        public static BowserArenaInfo Build(LevelGenerator generator)
        {
            // Clear anything previously parented under LevelParent.
            if (generator.LevelParent != null)
                for (var i = generator.LevelParent.transform.childCount - 1; i >= 0; i--)
                    Object.Destroy(generator.LevelParent.transform.GetChild(i).gameObject);

            // Must run before the Build helpers, which assign these static fields directly to
            // renderers.
            EnsureMaterials();

            var info = new BowserArenaInfo();

            var rootGo = new GameObject("PrivaLor Root");
            rootGo.transform.SetParent(generator.LevelParent.transform, false);
            info.Root = rootGo.transform;
            // Read right after parenting, so Center is the world origin of LevelParent; a centre y
            // of 0 gives PlatformY 0 and LavaY -2.2.
            info.Center = rootGo.transform.position;
            info.PlatformRadius = PlatformRadius;
            info.PlatformY = info.Center.y;
            info.LavaY = info.Center.y - LavaDepth;

            // Single module: the whole arena is one StartRoom module covered by a
            // large room volume.
            var moduleGo = new GameObject("PrivaLor Module");
            moduleGo.transform.SetParent(rootGo.transform, false);
            // The view is given an empty observed list, so it carries no synchronised component
            // state.
            moduleGo.AddComponent<PhotonView>().ObservedComponents = new List<Component>();
            var module = moduleGo.AddComponent<Module>();
            BowserAccess.ConfigureStartRoomModule(module, 0, 0);
            moduleGo.AddComponent<StartRoom>();

            var roomGo = new GameObject("PrivaLor Room Volume");
            roomGo.transform.SetParent(moduleGo.transform, false);
            var roomVolume = roomGo.AddComponent<RoomVolume>();
            var roomBox = roomGo.AddComponent<BoxCollider>();
            roomBox.isTrigger = true;
            // Box 101 wide and 70 tall centred 22 up spans x and z ±50.5 and y -13 to 57: enough
            // for the platform, pillars and the 95-wide lava top.
            roomBox.size = new Vector3(101f, 70f, 101f);
            roomBox.center = new Vector3(0f, 22f, 0f);

            // Order only matters for FlickerLights: BuildRocks adds the pillar lights before
            // BuildLighting adds the lava glow.
            BuildPlatform(moduleGo.transform, info);
            BuildLava(moduleGo.transform, info);
            BuildRocks(moduleGo.transform, info);
            BuildLighting(moduleGo.transform, info);
            BuildEmbers(moduleGo.transform, info);
            BuildSpawnPoints(moduleGo.transform, roomVolume, generator, info);

            // Parented to the root rather than the module, but with the same local origin.
            var bossHolder = new GameObject("PrivaLor Boss Holder");
            bossHolder.transform.SetParent(rootGo.transform, false);
            info.BossHolder = bossHolder.transform;

            return info;
        }

        // ---------------------------------------------------------------- platform

        private static void BuildPlatform(Transform parent, BowserArenaInfo info)
        {
            // Main disc: squat cylinder with a mesh collider so there is ground to stand on.
            var disc = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            disc.name = "Bowser Platform";
            disc.transform.SetParent(parent, false);
            disc.transform.localPosition = new Vector3(0f, -0.75f, 0f);
            // A cylinder primitive is 2 tall at unit scale, so this makes a disc 31 wide and 1.5
            // tall; centred at -0.75, its top face lies at local y 0.
            disc.transform.localScale = new Vector3(PlatformRadius * 2f, 0.75f, PlatformRadius * 2f);
            disc.GetComponent<MeshRenderer>().sharedMaterial = _rockMat;
            // Swaps the default capsule collider, whose rounded ends do not match a flat disc, for
            // a mesh collider that follows the cylinder mesh.
            Object.Destroy(disc.GetComponent<Collider>());
            var discMc = disc.AddComponent<MeshCollider>();
            // Non-convex keeps the exact disc shape, which suits static ground with no rigidbody.
            discMc.convex = false;

            // Underside mass hangs into the lava so it doesn't look like a floating sticker.
            var core = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            core.name = "Bowser Platform Core";
            core.transform.SetParent(parent, false);
            core.transform.localPosition = new Vector3(0f, -2.4f, 0f);
            // 26.35 wide and 2.8 tall, centred at -2.4, so it spans y -3.8 to -1.0 and passes
            // through the lava surface.
            core.transform.localScale = new Vector3(PlatformRadius * 1.7f, 1.4f, PlatformRadius * 1.7f);
            core.GetComponent<MeshRenderer>().sharedMaterial = _rockDarkMat;
            // Visual only, like the rim rocks and cracks: no collider remains.
            Object.Destroy(core.GetComponent<Collider>());

            // Jagged rim so the edge doesn't read as a plain cylinder.
            const int rimCount = 26;
            for (var i = 0; i < rimCount; i++)
            {
                // Even spacing; with 26 rocks each step is 2π/26, about 13.8 degrees.
                var angle = i / (float)rimCount * Mathf.PI * 2f;
                // Radius 15.15, 0.35 inside the edge, and raised 0.18, so the rocks straddle the
                // disc rim.
                var pos = new Vector3(Mathf.Cos(angle) * (PlatformRadius - 0.35f), 0.18f, Mathf.Sin(angle) * (PlatformRadius - 0.35f));
                var rock = GameObject.CreatePrimitive(PrimitiveType.Cube);
                rock.name = "Rim Rock";
                rock.transform.SetParent(parent, false);
                rock.transform.localPosition = pos;
                // Random uses Unity's global generator, so the rim looks different on every build.
                rock.transform.localRotation = Quaternion.Euler(Random.Range(-14f, 14f), angle * Mathf.Rad2Deg + Random.Range(-20f, 20f), Random.Range(-14f, 14f));
                rock.transform.localScale = new Vector3(Random.Range(0.9f, 1.7f), Random.Range(0.5f, 1.1f), Random.Range(0.9f, 1.6f));
                rock.GetComponent<MeshRenderer>().sharedMaterial = _rockDarkMat;
                Object.Destroy(rock.GetComponent<Collider>());
            }

            // Ring of glowing cracks near the edge of the floor.
            const int crackCount = 34;
            for (var i = 0; i < crackCount; i++)
            {
                var angle = i / (float)crackCount * Mathf.PI * 2f;
                // 1.35 inside the platform edge, just inside the rim rocks at 15.15.
                var radius = 14.15f;
                var crack = GameObject.CreatePrimitive(PrimitiveType.Cube);
                crack.name = "Lava Crack";
                crack.transform.SetParent(parent, false);
                // Raised 0.02 above the floor at 0 so the cracks do not z-fight with the disc top.
                crack.transform.localPosition = new Vector3(Mathf.Cos(angle) * radius, 0.02f, Mathf.Sin(angle) * radius);
                crack.transform.localRotation = Quaternion.Euler(0f, angle * Mathf.Rad2Deg + 90f, 0f);
                // Each crack is 2.55 long; 34 of them on a circle of circumference 2π·14.15 ≈ 88.9
                // are spaced about 2.61 apart, so neighbours nearly touch.
                crack.transform.localScale = new Vector3(2.55f, 0.045f, 0.24f);
                crack.GetComponent<MeshRenderer>().sharedMaterial = _crackMat;
                Object.Destroy(crack.GetComponent<Collider>());
            }
        }

        // ---------------------------------------------------------------- lava

        private static void BuildLava(Transform parent, BowserArenaInfo info)
        {
            // Top surface. Its material is handed to the arena info so its emission can be driven.
            var lava = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            lava.name = "Bowser Lava";
            lava.transform.SetParent(parent, false);
            // Centred at -2.2 with 0.4 total height, so the top face sits at -2.0.
            lava.transform.localPosition = new Vector3(0f, -LavaDepth, 0f);
            lava.transform.localScale = new Vector3(95f, 0.2f, 95f);
            lava.GetComponent<MeshRenderer>().sharedMaterial = _lavaMat;
            // With no colliders on either lava layer, anything leaving the platform falls through
            // them.
            Object.Destroy(lava.GetComponent<Collider>());
            // This is the shared static material, not a per-renderer copy, so changes made through
            // info.LavaMaterial reach every renderer using _lavaMat in this and later builds.
            info.LavaMaterial = _lavaMat;

            var deep = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            deep.name = "Bowser Lava Deep";
            deep.transform.SetParent(parent, false);
            // 0.6 lower and 120 wide against 95, so it shows past the edge of the top layer.
            deep.transform.localPosition = new Vector3(0f, -LavaDepth - 0.6f, 0f);
            deep.transform.localScale = new Vector3(120f, 0.2f, 120f);
            deep.GetComponent<MeshRenderer>().sharedMaterial = _lavaDeepMat;
            Object.Destroy(deep.GetComponent<Collider>());
        }

        // ---------------------------------------------------------------- scenery

        private static void BuildRocks(Transform parent, BowserArenaInfo info)
        {
            // Fixed floor spots for cover, all 9.2 to 10.6 from the centre, well inside the 15.5
            // radius.
            Vector3[] boulders = {
                new Vector3(-7.5f, 0f, 5.5f),
                new Vector3(8.2f, 0f, 4.2f),
                new Vector3(-5.2f, 0f, -7.8f),
                new Vector3(6.4f, 0f, -8.4f),
                new Vector3(0.5f, 0f, 9.6f),
            };

            for (var i = 0; i < boulders.Length; i++)
            {
                var boulder = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                boulder.name = "Cover Boulder";
                boulder.transform.SetParent(parent, false);
                var size = Random.Range(1.9f, 2.7f);
                // After the 0.78 y-scale and a random rotation, the ellipsoid's half-height is
                // between 0.39 and 0.5 times size, so a lift of 0.32·size always leaves part of it
                // sunk into the floor.
                boulder.transform.localPosition = boulders[i] + new Vector3(0f, size * 0.32f, 0f);
                boulder.transform.localRotation = Random.rotation;
                boulder.transform.localScale = new Vector3(size, size * 0.78f, size);
                // Boulders keep their default sphere colliders, unlike the other scenery, so they
                // are solid.
                boulder.GetComponent<MeshRenderer>().sharedMaterial = _rockDarkMat;
            }

            // Basalt pillars standing in the lava around the edge.
            const int pillarCount = 6;
            for (var i = 0; i < pillarCount; i++)
            {
                // Offset 0.07 of a turn, about 25 degrees, turns the ring of six pillars away from
                // the axes.
                var angle = (i / (float)pillarCount + 0.07f) * Mathf.PI * 2f;
                // 20.5 to 25.5 from the centre, so 5 to 10 beyond the platform edge, out in the
                // lava.
                var radius = PlatformRadius + Random.Range(5f, 10f);
                var height = Random.Range(7f, 13f);
                var pillar = GameObject.CreatePrimitive(PrimitiveType.Cube);
                pillar.name = "Basalt Pillar";
                pillar.transform.SetParent(parent, false);
                // A cube spans ±0.5·height, so for height 10 the centre is -2.2 + 4 = 1.8, the
                // base is -3.2 and the top is 6.8 before tilt.
                pillar.transform.localPosition = new Vector3(Mathf.Cos(angle) * radius, -LavaDepth + height * 0.4f, Mathf.Sin(angle) * radius);
                pillar.transform.localRotation = Quaternion.Euler(Random.Range(-7f, 7f), Random.Range(0f, 360f), Random.Range(-7f, 7f));
                pillar.transform.localScale = new Vector3(Random.Range(1.7f, 3f), height, Random.Range(1.7f, 3f));
                pillar.GetComponent<MeshRenderer>().sharedMaterial = _rockDarkMat;
                Object.Destroy(pillar.GetComponent<Collider>());

                // Indices 0, 2 and 4: three pillars get a light.
                if (i % 2 == 0)
                {
                    // A flickering flame light near the top of every other pillar.
                    var torchGo = new GameObject("Pillar Flame Light");
                    torchGo.transform.SetParent(pillar.transform, false);
                    // Local to the pillar, whose y-scale is its height, so 0.56 sits just above
                    // the top face at 0.5; the light also inherits the pillar's tilt.
                    torchGo.transform.localPosition = new Vector3(0f, 0.56f, 0f);
                    var torch = torchGo.AddComponent<Light>();
                    torch.type = LightType.Point;
                    torch.color = new Color(1f, 0.5f, 0.14f);
                    torch.intensity = 2.6f;
                    torch.range = 22f;
                    // Collected for flickering alongside the lava glow; the key and rim lights are
                    // not added.
                    info.FlickerLights.Add(torch);
                }
            }
        }

        // ---------------------------------------------------------------- lighting

        private static void BuildLighting(Transform parent, BowserArenaInfo info)
        {
            // Low cool key light so the warm lava dominates.
            var keyGo = new GameObject("PrivaLor Key Light");
            keyGo.transform.SetParent(parent, false);
            // Only rotation matters for a directional light; 62 degrees down makes it shine
            // steeply.
            keyGo.transform.localRotation = Quaternion.Euler(62f, -28f, 0f);
            var key = keyGo.AddComponent<Light>();
            key.type = LightType.Directional;
            key.color = new Color(0.55f, 0.42f, 0.4f);
            key.intensity = 0.55f;

            // Lava glow from below.
            var lavaGlowGo = new GameObject("PrivaLor Lava Glow");
            lavaGlowGo.transform.SetParent(parent, false);
            // Between the floor at 0 and the lava at -2.2; range 70 reaches well past the
            // platform.
            lavaGlowGo.transform.localPosition = new Vector3(0f, -1f, 0f);
            var lavaGlow = lavaGlowGo.AddComponent<Light>();
            lavaGlow.type = LightType.Point;
            lavaGlow.color = new Color(1f, 0.42f, 0.1f);
            lavaGlow.intensity = 2.9f;
            lavaGlow.range = 70f;
            info.FlickerLights.Add(lavaGlow);

            // Warm fill from above the platform.
            var rimGo = new GameObject("PrivaLor Rim Light");
            rimGo.transform.SetParent(parent, false);
            // 18 above the floor; with range 52 it covers the whole platform and the pillar tops.
            rimGo.transform.localPosition = new Vector3(0f, 18f, 0f);
            var rim = rimGo.AddComponent<Light>();
            rim.type = LightType.Point;
            rim.color = new Color(1f, 0.28f, 0.12f);
            rim.intensity = 1.9f;
            rim.range = 52f;
        }

        // ---------------------------------------------------------------- embers

        private static void BuildEmbers(Transform parent, BowserArenaInfo info)
        {
            var embersGo = new GameObject("PrivaLor Embers");
            embersGo.transform.SetParent(parent, false);
            // At -1.6 the emitter sits under the floor and above the lava at -2.2.
            embersGo.transform.localPosition = new Vector3(0f, -1.6f, 0f);

            var ps = embersGo.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.loop = true;
            // Two constants make each particle pick a random start value in that range, e.g. a
            // lifetime of 3 to 6 seconds.
            main.startLifetime = new ParticleSystem.MinMaxCurve(3.0f, 6.0f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.7f, 2.1f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.17f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.55f, 0.12f, 0.9f), new Color(1f, 0.25f, 0.05f, 0.85f));
            // At 42 per second and at most 6 seconds of life, about 252 embers live at once, under
            // this cap of 500.
            main.maxParticles = 500;
            // World space leaves embers already emitted where they are if the arena moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            var emission = ps.emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(42f);

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            // About twice the platform radius, so embers come up over the lava all around the
            // platform.
            shape.radius = 31.5f;
            shape.rotation = new Vector3(90f, 0f, 0f);

            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            // Adds 1.1 to 2.6 upward and up to 0.4 of sideways drift per second on top of the
            // start speed.
            vel.y = new ParticleSystem.MinMaxCurve(1.1f, 2.6f);
            vel.x = new ParticleSystem.MinMaxCurve(-0.4f, 0.4f);
            vel.z = new ParticleSystem.MinMaxCurve(-0.4f, 0.4f);

            var rend = embersGo.GetComponent<ParticleSystemRenderer>();
            rend.sharedMaterial = _emberMat;
        }

        // ---------------------------------------------------------------- spawns

        private static void BuildSpawnPoints(Transform parent, RoomVolume roomVolume, LevelGenerator generator, BowserArenaInfo info)
        {
            // A small group of player spawns near the south edge of the platform.
            Vector3[] spawns = {
                new Vector3(-3.6f, 0.3f, -11.9f),
                new Vector3(0f, 0.3f, -12.3f),
                new Vector3(3.6f, 0.3f, -11.9f),
                new Vector3(-2f, 0.3f, -9.9f),
                new Vector3(2f, 0.3f, -9.9f),
                new Vector3(0f, 0.3f, -9.1f),
            };

            // Six spawns 0.3 above the floor in two rows, 9.1 to 12.5 from the centre, on the
            // negative-z side of the platform.
            for (var i = 0; i < spawns.Length; i++)
            {
                var go = new GameObject("PrivaLor Spawn");
                go.transform.SetParent(parent, false);
                go.transform.localPosition = spawns[i];
                // LookRotation(forward, up) is the identity, so every spawn faces local +z, toward
                // the centre.
                go.transform.localRotation = Quaternion.LookRotation(Vector3.forward, Vector3.up);
                go.AddComponent<SpawnPoint>();
                // Converted through Root rather than the spawn's parent; this is correct only
                // because the module sits at the root's origin with no rotation or scale.
                info.SpawnPositions.Add(info.Root.TransformPoint(spawns[i]));
            }

            // Two level points, one at the spawn area and one at the centre, linked to each other.
            var spawnPoint = CreateLevelPoint(parent, roomVolume, generator, new Vector3(0f, 0.3f, -10.9f), true);
            var arenaPoint = CreateLevelPoint(parent, roomVolume, generator, new Vector3(0f, 0.3f, 0f), false);
            // Each list is replaced once both points exist, since each needs the other; the empty
            // lists from CreateLevelPoint are dropped.
            spawnPoint.ConnectedPoints = new List<LevelPoint> { arenaPoint };
            arenaPoint.ConnectedPoints = new List<LevelPoint> { spawnPoint };
        }

        private static LevelPoint CreateLevelPoint(Transform parent, RoomVolume roomVolume, LevelGenerator generator, Vector3 localPosition, bool truck)
        {
            var pointGo = new GameObject("PrivaLor Level Point");
            pointGo.layer = LayerMask.NameToLayer("Other");
            pointGo.transform.SetParent(parent, false);
            pointGo.transform.localPosition = localPosition;
            var collider = pointGo.AddComponent<SphereCollider>();
            collider.isTrigger = true;
            // A small 0.35 trigger sphere, 0.3 above the floor at the given spot.
            collider.radius = 0.35f;

            var point = pointGo.AddComponent<LevelPoint>();
            // Starts empty; the caller links it afterwards.
            point.ConnectedPoints = new List<LevelPoint>();
            point.Room = roomVolume;
            point.Truck = truck;
            point.ModuleConnect = false;
            BowserAccess.MarkLevelPointInStartRoom(point, true);

            // Guarantees the generator's path list is non-null.
            if (generator.LevelPathPoints == null)
                generator.LevelPathPoints = new List<LevelPoint>();

            return point;
        }

        // ---------------------------------------------------------------- materials

        private static void EnsureMaterials()
        {
            // _rockMat is created first, so once it is set the remaining materials are already
            // built and reused.
            if (_rockMat != null)
                return;

            // The built-in Standard shader; _Glossiness, _Metallic and _EmissionColor below are
            // its property names.
            var shader = Shader.Find("Standard");

            _rockMat = new Material(shader);
            _rockMat.color = new Color(0.11f, 0.085f, 0.08f);
            _rockMat.SetFloat("_Glossiness", 0.18f);
            _rockMat.SetFloat("_Metallic", 0.05f);

            _rockDarkMat = new Material(shader);
            _rockDarkMat.color = new Color(0.055f, 0.045f, 0.05f);
            _rockDarkMat.SetFloat("_Glossiness", 0.12f);
            _rockDarkMat.SetFloat("_Metallic", 0.04f);

            _lavaMat = new Material(shader);
            _lavaMat.color = new Color(1f, 0.36f, 0.05f);
            // Standard only applies _EmissionColor with this keyword on; scaling by 2.6 pushes the
            // colour above 1 for a bright HDR glow.
            _lavaMat.EnableKeyword("_EMISSION");
            _lavaMat.SetColor("_EmissionColor", new Color(1f, 0.32f, 0.03f) * 2.6f);
            // Lets its emission feed realtime global illumination; only the lava top material gets
            // this flag.
            _lavaMat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;

            _lavaDeepMat = new Material(shader);
            _lavaDeepMat.color = new Color(0.6f, 0.12f, 0.02f);
            _lavaDeepMat.EnableKeyword("_EMISSION");
            _lavaDeepMat.SetColor("_EmissionColor", new Color(0.7f, 0.12f, 0.02f) * 1.4f);

            _crackMat = new Material(shader);
            _crackMat.color = new Color(1f, 0.42f, 0.08f);
            _crackMat.EnableKeyword("_EMISSION");
            _crackMat.SetColor("_EmissionColor", new Color(1f, 0.4f, 0.06f) * 3.2f);

            // Shader.Find returns null for a missing shader, so this falls back to Standard.
            _emberMat = new Material(Shader.Find("Particles/Standard Unlit") ?? shader);
            // HasProperty checks cover whichever of the two shaders was picked.
            if (_emberMat.HasProperty("_Color"))
                _emberMat.SetColor("_Color", new Color(1f, 0.5f, 0.1f, 0.9f));
            if (_emberMat.HasProperty("_EmissionColor"))
            {
                _emberMat.EnableKeyword("_EMISSION");
                _emberMat.SetColor("_EmissionColor", new Color(1f, 0.45f, 0.08f) * 2f);
            }
        }
    }
}

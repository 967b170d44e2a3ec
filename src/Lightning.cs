/*
 * Plays the lightning rite on every peer: StartRite packs the chest id, strike point, delay and
 * two lore picks into one routed RPC, and OnRiteRpc starts the Rite coroutine. Rite rumbles, shows
 * two timed lore lines over the chest, then spawns a bolt at the end of the delay. The bolt is a
 * stripped copy of the lightning object found on the first prefab carrying an Incinerator, built
 * once into a hidden template. If that template cannot be built or spawned, FallbackBolt draws a
 * plain fading line and light instead. FindIncinerator caches that prefab and also supplies the
 * default thunder delay range and the rumble effects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace EasyRoofing;

internal static class Lightning
{
  /// <summary>
  /// Inactive holder of the stripped bolt copy; null when Build found no usable lightning.
  /// </summary>
  private static GameObject _template;
  /// <summary>
  /// Set before building so that a failed build falls back to FallbackBolt instead of being retried
  /// on each strike.
  /// </summary>
  private static bool _built;
  internal const string RpcName = "EasyRoofing_Rite";
  private static EffectList _rumble;
  /// <summary>
  /// Guards BuildRumble separately from _rumble, since a null rumble is a valid outcome and must
  /// not trigger another build.
  /// </summary>
  private static bool _rumbleBuilt;
  /// <summary>
  /// Default delay range, replaced by the Incinerator's own range the first time FindIncinerator
  /// succeeds.
  /// </summary>
  private static float _incineratorDelayMin = 2.5f;
  private static float _incineratorDelayMax = 3.5f;
  /// <summary>
  /// Each rite picks a wake line and a strike line from 1 to this count; the lore key suffixes
  /// follow that range.
  /// </summary>
  internal const int LoreVariants = 3;

  internal static void RegisterRpc()
  {
    // Does nothing when no routed RPC instance exists yet; StartRite then plays the rite locally.
    if (ZRoutedRpc.instance == null) return;
    ZRoutedRpc.instance.Register<ZPackage>(RpcName, OnRiteRpc);
  }

  internal static float ThunderDelay()
  {
    // A positive configured delay wins; otherwise a value from the Incinerator's range is clamped
    // to 1.5–8 s, so a range of 0.5–1 yields 1.5.
    if (Plugin.ThunderDelay.Value > 0) return Plugin.ThunderDelay.Value;
    FindIncinerator();
    return Mathf.Clamp(UnityEngine.Random.Range(_incineratorDelayMin, _incineratorDelayMax), 1.5f, 8f);
  }

  internal static void StartRite(ZNetView chest, Vector3 strike, float delay)
  {
    ZPackage pkg = new ZPackage();
    // ZDOID.None when the chest has no valid network view; Rite then skips the lore texts but
    // still rumbles and strikes.
    ZDOID id = chest != null && chest.IsValid() ? chest.GetZDO().m_uid : ZDOID.None;
    pkg.Write(id);
    pkg.Write(strike);
    pkg.Write(delay);
    // Random.Range with ints excludes its upper bound, so with three variants each pick is 1, 2 or
    // 3.
    pkg.Write(UnityEngine.Random.Range(1, 1 + LoreVariants));
    pkg.Write(UnityEngine.Random.Range(1, 1 + LoreVariants));
    if (ZRoutedRpc.instance != null)
    {
      ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcName, pkg);
    }
    else
    {
      // Without a routed RPC instance the rite only plays locally, through the same handler, so
      // the package layout stays the same; it is read from its start, as a routed copy is.
      OnRiteRpc(0, new ZPackage(pkg.GetArray()));
    }
  }

  private static void OnRiteRpc(long sender, ZPackage pkg)
  {
    try
    {
      // Fields are read in exactly the order StartRite writes them; changing one side requires the
      // same change on the other.
      ZDOID id = pkg.ReadZDOID();
      Vector3 strike = pkg.ReadVector3();
      float delay = pkg.ReadSingle();
      int wake = pkg.ReadInt();
      int line = pkg.ReadInt();
      Plugin.Instance.StartCoroutine(Rite(id, strike, delay, wake, line));
    }
    catch (Exception ex)
    {
      // A short or malformed package only logs a warning; no rite starts.
      Plugin.Log.LogWarning("Rituel (réseau) : " + ex.Message);
    }
  }

  private static IEnumerator Rite(ZDOID chestId, Vector3 strike, float delay, int wake, int line)
  {
    // Each peer looks the chest up in its own scene; a peer that has not loaded it gets null.
    GameObject chest = chestId != ZDOID.None && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(chestId) : null;

    Rumble(strike);
    // Timing for a 3 s delay: wake line at 0 s lasting 3.5 s, strike line at 1.65 s lasting 4.35
    // s, bolt at 3.0 s.
    Say(chest, "lore_wake_" + wake, delay + 0.5f);
    yield return new WaitForSeconds(delay * 0.55f);

    Say(chest, "lore_strike_" + line, (delay * 0.45f) + 3.0f);
    yield return new WaitForSeconds(delay * 0.45f);

    Spawn(strike);
  }

  private static void Say(GameObject chest, string key, float duration)
  {
    // Texts are optional: skipped when lore texts are off, the chest is not loaded here, or no
    // chat exists.
    if (!Plugin.LoreTexts.Value || chest == null || Chat.instance == null) return;
    try
    {
      Chat.instance.SetNpcText(chest, Vector3.up * 1.9f, 40f, duration, Lang.Get("lore_topic"), "<color=#B6F09A>" + Lang.Get(key) + "</color>", true);
    }
    catch (Exception ex)
    {
      Plugin.Debug("Texte de la rune : " + ex.Message);
    }
  }

  private static void Rumble(Vector3 position)
  {
    try
    {
      // Called first so that _rumble is built from the Incinerator before it is played; with no
      // Incinerator the thunder is silent.
      FindIncinerator();
      if (_rumble != null)
        _rumble.Create(position, Quaternion.identity, null, 1f);
    }
    catch (Exception ex)
    {
      Plugin.Log.LogWarning("Tonnerre : " + ex.Message);
    }
  }

  private static Incinerator _incinerator;

  private static Incinerator FindIncinerator()
  {
    // Returns the cache without searching when the scene is not up, so a later call can still find
    // the prefab.
    if (_incinerator != null || ZNetScene.instance == null) return _incinerator;
    GameObject incineratorPrefab = ZNetScene.instance.GetPrefab("incinerator");
    _incinerator = incineratorPrefab != null ? incineratorPrefab.GetComponent<Incinerator>() : null;
    if (_incinerator == null)
    {
      // Fallback when the named prefab is missing or lacks the component: the first prefab
      // carrying an Incinerator is used.
      foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
      {
        if (prefab == null) continue;
        _incinerator = prefab.GetComponent<Incinerator>();
        if (_incinerator != null) break;
      }
    }
    if (_incinerator == null) return null;

    _incineratorDelayMin = _incinerator.m_effectDelayMin;
    // The max is raised to the min when lower, so Random.Range in ThunderDelay never gets an
    // inverted range.
    _incineratorDelayMax = Mathf.Max(_incinerator.m_effectDelayMin, _incinerator.m_effectDelayMax);
    if (!_rumbleBuilt)
    {
      _rumbleBuilt = true;
      _rumble = BuildRumble(_incinerator.m_leverEffects);
    }
    return _incinerator;
  }

  private static EffectList BuildRumble(EffectList lever)
  {
    if (lever == null || lever.m_effectPrefabs == null) return null;
    var list = new List<EffectList.EffectData>();
    StringBuilder dump = new StringBuilder();
    foreach (EffectList.EffectData data in lever.m_effectPrefabs)
    {
      if (data == null || data.m_prefab == null || !data.m_enabled) continue;
      string name = data.m_prefab.name.ToLowerInvariant();
      // Lever effects are dropped unless their name also mentions thunder, rumble or storm,
      // keeping the sound without the lever's own effects.
      bool dropped = name.Contains("lever") && !name.Contains("thunder") && !name.Contains("rumble") && !name.Contains("storm");
      dump.Append(data.m_prefab.name).Append(dropped ? " (retiré) " : " ");
      if (dropped) continue;

      EffectList.EffectData copy = new EffectList.EffectData();
      copy.m_prefab = data.m_prefab;
      copy.m_enabled = true;
      copy.m_variant = data.m_variant;
      // Copies are detached (no attach, follow or inherited rotation and scale) so they play at
      // the world position given to Create.
      copy.m_attach = false;
      copy.m_follow = false;
      copy.m_inheritParentRotation = false;
      copy.m_inheritParentScale = false;
      copy.m_randomRotation = data.m_randomRotation;
      copy.m_scale = data.m_scale;
      copy.m_childTransform = string.Empty;
      list.Add(copy);
    }
    Plugin.Debug("Tonnerre de l'oblitérateur : " + dump);
    // If every effect was dropped, the unfiltered lever list is played rather than nothing.
    if (list.Count == 0) return lever;
    return new EffectList { m_effectPrefabs = list.ToArray() };
  }

  internal static void Spawn(Vector3 position)
  {
    try
    {
      // Build runs at most once, on the first strike.
      if (!_built) Build();
      if (_template != null)
      {
        GameObject bolt = UnityEngine.Object.Instantiate(_template, position, Quaternion.identity);
        // Instances start inactive like their template, so they are activated here and removed
        // after 8 s.
        bolt.SetActive(true);
        UnityEngine.Object.Destroy(bolt, 8f);
        return;
      }
    }
    catch (Exception ex)
    {
      Plugin.Log.LogWarning("Éclair : " + ex.Message);
    }
    // Reached when no template exists or anything above threw.
    FallbackBolt.Create(position);
  }

  private static void Build()
  {
    _built = true;
    if (ZNetScene.instance == null) return;
    Incinerator incinerator = FindIncinerator();
    if (incinerator == null || incinerator.m_lightingAOEs == null)
    {
      Plugin.Log.LogWarning("Éclair de l'oblitérateur introuvable : éclair de secours utilisé.");
      return;
    }

    GameObject mold = new GameObject("EasyRoofing_BoltTemplate");
    // The holder is inactive, so the copy below stays dormant although it is marked active; each
    // instantiated clone wakes only when Spawn activates it.
    mold.SetActive(false);
    UnityEngine.Object.DontDestroyOnLoad(mold);

    GameObject copy = UnityEngine.Object.Instantiate(incinerator.m_lightingAOEs, mold.transform, false);
    copy.name = "Bolt";
    copy.transform.localPosition = Vector3.zero;
    copy.transform.localRotation = Quaternion.identity;
    copy.SetActive(true);
    if (Plugin.FullLogs) Dump(copy.transform, 0);

    Vector3 impact;
    // The impact point is the average of the Aoe positions, else of the particle systems, else the
    // origin; it must be taken before Strip removes the Aoe components.
    if (!AveragePosition(copy.transform, typeof(Aoe), out impact) && !AveragePosition(copy.transform, typeof(ParticleSystem), out impact))
      impact = Vector3.zero;

    int removed = Strip(copy.transform);
    // Shifts the copy so its impact sits at the holder's origin: an impact at local (1, -2, 3)
    // moves the copy to (-1, 2, -3), so Spawn's position is where the bolt lands.
    copy.transform.localPosition = new Vector3(-impact.x, -impact.y, -impact.z);
    _template = mold;
    Plugin.Debug("Éclair prêt : " + removed + " composant(s) retiré(s), impact d'origine " + impact);
  }
  private static int Strip(Transform root)
  {
    int removed = 0;
    // Several passes give a component that could not be destroyed earlier another try; each
    // failure is ignored and only successes are counted.
    for (int pass = 0; pass < 3; pass++)
    {
      foreach (Component component in root.GetComponentsInChildren<Component>(true))
      {
        if (component == null || component is Transform || !IsUnsafe(component)) continue;
        try
        {
          UnityEngine.Object.DestroyImmediate(component);
          removed++;
        }
        catch (Exception)
        {
        }
      }
    }
    return removed;
  }

  private static readonly HashSet<string> KeepScripts = new HashSet<string>
  {
    "ZSFX", "LightFlicker", "LightLod", "EffectFade", "Billboard", "AnimationEffect", "LineConnect", "LightningBolt", "ParticleDecal", "CamShaker"
  };

  private static bool IsUnsafe(Component c)
  {
    // Physics and network components are always removed, so the copy cannot collide or register
    // itself on the network.
    if (c is Collider || c is Rigidbody || c is Joint || c is ZNetView || c is ZSyncTransform) return true;
    MonoBehaviour script = c as MonoBehaviour;
    // Non-script components such as renderers, lights and particle systems are kept.
    if (script == null) return false;
    Type type = script.GetType();
    if (type == typeof(Aoe)) return true;
    // Listed visual scripts are kept unless they hold damage fields; any other script survives
    // only if its namespace starts with UnityEngine, and one with no namespace is removed.
    if (KeepScripts.Contains(type.Name) && !CarriesDamage(type)) return false;
    return !(type.Namespace ?? string.Empty).StartsWith("UnityEngine");
  }

  private static bool CarriesDamage(Type type)
  {
    FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
    foreach (FieldInfo field in fields)
    {
      // A field typed HitData or HitData.DamageTypes marks the script as able to deal damage.
      if (field.FieldType == typeof(HitData) || field.FieldType == typeof(HitData.DamageTypes)) return true;
    }
    return false;
  }

  private static bool AveragePosition(Transform root, Type component, out Vector3 average)
  {
    average = Vector3.zero;
    int count = 0;
    foreach (Component c in root.GetComponentsInChildren(component, true))
    {
      if (c == null) continue;
      // Positions are taken in the root's local space, which is the space Build uses when shifting
      // the copy.
      average += root.InverseTransformPoint(c.transform.position);
      count++;
    }
    // False when no such component exists, letting the caller try another component type.
    if (count == 0) return false;
    average /= count;
    return true;
  }

  private static void Dump(Transform t, int depth)
  {
    StringBuilder sb = new StringBuilder();
    // Two spaces of indent per depth, then the name, local position and component type names.
    sb.Append(' ', depth * 2).Append(t.name).Append(" @").Append(t.localPosition).Append(" [");
    foreach (Component c in t.GetComponents<Component>())
    {
      if (c == null || c is Transform) continue;
      sb.Append(c.GetType().Name).Append(' ');
    }
    sb.Append(']');
    Plugin.Log.LogInfo("[Éclair] " + sb);
    for (int i = 0; i < t.childCount; i++) Dump(t.GetChild(i), depth + 1);
  }
}

internal sealed class FallbackBolt : MonoBehaviour
{
  private const float Life = 0.5f;

  private LineRenderer _line;
  private Light _light;
  private float _start;

  internal static void Create(Vector3 position)
  {
    GameObject holder = new GameObject("EasyRoofing_FallbackBolt");
    holder.transform.position = position;
    FallbackBolt bolt = holder.AddComponent<FallbackBolt>();
    bolt.Setup(position);
    // Destroyed 0.1 s after the fade ends.
    UnityEngine.Object.Destroy(holder, Life + 0.1f);
  }

  private void Setup(Vector3 position)
  {
    _start = Time.time;
    _line = gameObject.AddComponent<LineRenderer>();
    Shader shader = Shader.Find("Sprites/Default");
    // Without the shader the line keeps its default material.
    if (shader != null)
      _line.material = new Material(shader);
    _line.startColor = _line.endColor = new Color(0.75f, 0.95f, 1f, 1f);
    _line.startWidth = 0.35f;
    _line.endWidth = 0.15f;

    int segments = 14;
    // 14 segments need 15 points; the first and last are not jittered, so the line always starts
    // straight above and ends on the point.
    _line.positionCount = segments + 1;
    Vector3 top = position + Vector3.up * 45f;
    for (int i = 0; i <= segments; i++)
    {
      float t = i / (float)segments;
      Vector3 point = Vector3.Lerp(top, position, t);
      if (i > 0 && i < segments)
        point += new Vector3(UnityEngine.Random.Range(-1.2f, 1.2f), 0f, UnityEngine.Random.Range(-1.2f, 1.2f));
      _line.SetPosition(i, point);
    }

    _light = gameObject.AddComponent<Light>();
    _light.type = LightType.Point;
    _light.color = new Color(0.7f, 0.9f, 1f);
    _light.range = 35f;
    _light.intensity = 6f;
  }

  private void Update()
  {
    // life falls linearly from 1 to 0: at 0.25 s it is 0.5, giving intensity 3 and half alpha.
    float life = 1f - Mathf.Clamp01((Time.time - _start) / Life);
    if (_light != null) _light.intensity = 6f * life;
    if (_line != null) _line.startColor = _line.endColor = new Color(0.75f, 0.95f, 1f, life);
  }
}

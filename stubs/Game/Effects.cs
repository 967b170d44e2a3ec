// Stand-in for the game's effects and hazards: EffectList (sounds and visual effects played at a
// place), Incinerator (the obliterator and its lever effects), Aoe (an area that deals damage),
// HitData (damage) and LightningBolt (the visual of a lightning strike). Nothing is drawn or
// heard: what would be shown is printed.
using System;
using UnityEngine;

// A list of effect prefabs to play together.
[Serializable]
public class EffectList
{
    // How long a played effect stays.
    private const float Lifetime = 5f;

    public EffectData[] m_effectPrefabs = new EffectData[0];

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_follow;
        public bool m_inheritParentRotation;
        public bool m_inheritParentScale;
        public bool m_randomRotation;
        public bool m_scale;
        public string m_childTransform = string.Empty;
    }

    // Plays the effects at basePos and returns them. The effects of this world are plain, so the
    // flags of EffectData are not read.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        GameObject[] made = new GameObject[m_effectPrefabs.Length];
        for (int i = 0; i < made.Length; i++)
        {
            made[i] = UnityEngine.Object.Instantiate(m_effectPrefabs[i].m_prefab, basePos, baseRot);
            System.Console.WriteLine("[effect] " + m_effectPrefabs[i].m_prefab.name + " at " + Format(basePos));
            UnityEngine.Object.Destroy(made[i], Lifetime);
        }
        return made;
    }

    internal static string Format(Vector3 p)
    {
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0}, {2:0.0})", p.x, p.y, p.z);
    }
}

// The obliterator: pulling its lever plays effects, then lightning strikes inside it.
public class Incinerator : MonoBehaviour
{
    public float m_effectDelayMin = 2.5f;
    public float m_effectDelayMax = 3.5f;
    public EffectList m_leverEffects = new EffectList();
    public GameObject m_lightingAOEs;
}

// An area that hurts what is in it.
public class Aoe : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
}

// One hit and its damage.
public class HitData
{
    [Serializable]
    public struct DamageTypes
    {
        public float m_lightning;
    }
}

// The visible bolt of a lightning strike: it strikes its parent's place when it starts.
public class LightningBolt : MonoBehaviour
{
    private void Start()
    {
        System.Console.WriteLine("[lightning] strike at " + EffectList.Format(transform.parent.position));
    }
}

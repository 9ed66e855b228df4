// Stand-in for Valheim's own classes (global namespace, as the game has them), which no registry
// serves: the player, its status effects that run out and break, and a HUD built with plain fixed
// numbers in a 1920x1080 canvas, so that the plugin has real pieces to read and attach to.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Character : MonoBehaviour
{
    protected readonly SEMan m_seman;

    protected Character()
    {
        m_seman = new SEMan(this);
    }

    public SEMan GetSEMan() => m_seman;

    private void Update() => m_seman.Update(Time.deltaTime);
}

public class Player : Character
{
    public static Player m_localPlayer;

    // The game plays the player's spawn effects here; nothing to play in the stand-in.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
    }
}

public class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character)
    {
        m_character = character;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    // An effect of the same kind already up is recast: its time starts again, it takes the new
    // cast's length, and SetLevel runs on that same instance.
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime, int itemLevel, float skillLevel)
    {
        StatusEffect existing = m_statusEffects.Find(e => e.GetType() == statusEffect.GetType());
        if (existing != null)
        {
            if (resetTime)
            {
                existing.m_time = 0f;
                existing.m_ttl = statusEffect.m_ttl;
            }
            existing.SetLevel(itemLevel, skillLevel);
            return existing;
        }
        statusEffect.m_character = m_character;
        m_statusEffects.Add(statusEffect);
        statusEffect.SetLevel(itemLevel, skillLevel);
        return statusEffect;
    }

    public void Update(float dt)
    {
        foreach (StatusEffect effect in m_statusEffects)
        {
            effect.m_time += dt;
        }
        m_statusEffects.RemoveAll(e => e.IsDone());
    }
}

public class StatusEffect
{
    public Character m_character;
    public float m_time;
    public float m_ttl;

    public virtual void SetLevel(int itemLevel, float skillLevel)
    {
    }

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
}

public class SE_Shield : StatusEffect
{
    public float m_absorbDamage;
    public float m_absorbDamagePerSkillLevel;
    public float m_absorbDamageWorldLevel;
    public float m_totalAbsorbDamage;
    public float m_damage;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void SetLevel(int itemLevel, float skillLevel)
    {
        m_totalAbsorbDamage = m_absorbDamage + m_absorbDamagePerSkillLevel * skillLevel;
        if (Game.m_worldLevel > 0)
        {
            m_totalAbsorbDamage += m_absorbDamageWorldLevel * Game.m_worldLevel;
        }
    }

    // Broken once the damage passes what it absorbs.
    public override bool IsDone() => m_damage > m_totalAbsorbDamage || base.IsDone();
}

public class Game
{
    public static int m_worldLevel;
}

public static class Version
{
    public static string GetVersionString() => "0.220.5";
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public RectTransform m_healthPanel;
    public RectTransform m_healthBarRoot;
    public TMP_Text m_healthText;
    public RectTransform m_gpRoot;
    public TMP_Text m_gpName;
    public TMP_Text m_gpCooldown;

    private void Awake()
    {
        instance = this;
        // The canvas: its centre at the screen's centre, so world units are screen pixels.
        var canvas = (RectTransform)transform;
        canvas.sizeDelta = new Vector2(1920f, 1080f);
        canvas.localPosition = new Vector3(960f, 540f, 0f);
        // A column down the left edge, the whole height of the canvas.
        RectTransform column = Piece("Column", canvas, 0f, 0f, 200f, 0f);
        column.anchorMax = new Vector2(0f, 1f);
        m_healthPanel = Piece("HealthPanel", column, 40f, 20f, 64f, 300f);
        // The bar lies along x and is turned 90 degrees, so its height is its width on screen.
        m_healthBarRoot = Piece("HealthBar", m_healthPanel, 16f, 80f, 200f, 32f);
        m_healthBarRoot.pivot = new Vector2(0f, 0.5f);
        m_healthBarRoot.localEulerAngles = new Vector3(0f, 0f, 90f);
        m_healthText = Text("HealthText", m_healthPanel, 0f, 0f, 64f, 20f);
        m_healthText.font = new TMP_FontAsset { name = "HudFont SDF" };
        m_healthText.fontSharedMaterial = new Material(new Shader { name = "TextMeshPro/Distance Field" }) { name = "HudFont Material" };
        // The guardian power icon right of the bar near the bottom, its name below it.
        m_gpRoot = Piece("GuardianPower", column, 80f, 30f, 64f, 64f);
        m_gpName = Text("GuardianPowerName", m_gpRoot, 0f, -24f, 64f, 20f);
        m_gpCooldown = Text("GuardianPowerCooldown", m_gpRoot, 0f, 0f, 64f, 20f);
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    // A piece anchored and pivoted at its parent's bottom-left corner.
    internal static RectTransform Piece(string pieceName, Transform parent, float x, float y, float width, float height)
    {
        var rt = (RectTransform)new GameObject(pieceName, typeof(RectTransform)).transform;
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = rt.pivot = Vector2.zero;
        rt.anchoredPosition = new Vector2(x, y);
        rt.sizeDelta = new Vector2(width, height);
        return rt;
    }

    internal static TMP_Text Text(string textName, Transform parent, float x, float y, float width, float height) =>
        Piece(textName, parent, x, y, width, height).gameObject.AddComponent<TextMeshProUGUI>();
}

public class MessageHud : MonoBehaviour
{
    // A centre message is held this long, then fades out over FadeSeconds.
    private const float HoldSeconds = 2f;
    private const float FadeSeconds = 1f;

    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    public TMP_Text m_messageCenterText;
    // Top-left messages, in the order they were shown.
    public readonly List<string> m_topLeftMessages = new List<string>();
    private float _held;

    private void Awake()
    {
        instance = this;
        m_messageCenterText = Hud.Text("CenterText", transform, 660f, 700f, 600f, 80f);
        m_messageCenterText.canvasRenderer.SetAlpha(0f);
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void ShowMessage(MessageType type, string text)
    {
        System.Console.WriteLine($"[{type}] {text}");
        if (type == MessageType.TopLeft)
        {
            m_topLeftMessages.Add(text);
            return;
        }
        m_messageCenterText.text = text;
        m_messageCenterText.canvasRenderer.SetAlpha(1f);
        _held = 0f;
    }

    private void Update()
    {
        _held += Time.deltaTime;
        CanvasRenderer centre = m_messageCenterText.canvasRenderer;
        if (_held > HoldSeconds && centre.GetAlpha() > 0f)
        {
            centre.SetAlpha(Mathf.Max(0f, centre.GetAlpha() - Time.deltaTime / FadeSeconds));
        }
    }
}

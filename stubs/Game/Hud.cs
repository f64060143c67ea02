// Stand-in for the game's Hud and GuiBar: on a screen-space-overlay canvas, a health panel with
// the health bar, a stamina bar of its own size and style elsewhere, an adrenaline bar, and a
// "hudroot" holding the guardian-power group and a quick-slot group. Each frame sets the stamina
// bars from the local player and puts the guardian-power group back when its power changes.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class Hud : MonoBehaviour
{
    public RectTransform m_healthBarRoot;
    public TMP_Text m_healthText;
    public RectTransform m_staminaBar2Root;
    public TMP_Text m_staminaText;
    public GuiBar m_staminaBar2Slow;
    public GuiBar m_staminaBar2Fast;
    public Animator m_staminaAnimator;
    public RectTransform m_adrenalineBarRoot;
    public Animator m_adrenalineAnimator;
    public RectTransform m_gpRoot;
    public Image m_gpIcon;
    public TMP_Text m_gpName;
    public TMP_Text m_gpCooldown;
    private Vector2 m_gpRootPosition;
    private string m_gpPower;

    private void Awake()
    {
        GameObject canvas = Game.CreateCanvas("HudCanvas");
        transform.SetParent(canvas.transform, false);
        RectTransform self = (RectTransform)transform;
        Stretch(self);
        RectTransform hudRoot = Stretch(Game.CreateRect("hudroot", self, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero));

        Sprite healthSprite = new Sprite { name = "bar_health" };
        RectTransform healthPanel = Game.CreateRect("healthpanel", hudRoot, Vector2.zero, Vector2.zero, new Vector2(30f, 30f), new Vector2(220f, 50f));
        healthPanel.pivot = Vector2.zero;
        AddImage(Stretch(Game.CreateRect("darken", healthPanel, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero)), healthSprite, new Color(0f, 0f, 0f, 0.5f));
        m_healthBarRoot = Game.CreateRect("Health", healthPanel, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(10f, 0f), new Vector2(180f, 24f));
        m_healthBarRoot.pivot = new Vector2(0f, 0.5f);
        BuildBar(m_healthBarRoot, "", healthSprite, new Color(0.8f, 0.1f, 0.1f));
        m_healthText = AddText(Game.CreateRect("HealthText", m_healthBarRoot, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(60f, 24f)), 18f);

        Sprite staminaSprite = new Sprite { name = "bar_stamina" };
        m_staminaBar2Root = Game.CreateRect("staminapanel", hudRoot, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 120f), new Vector2(300f, 16f));
        RectTransform stamina = Stretch(Game.CreateRect("Stamina", m_staminaBar2Root, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero));
        AddImage(Stretch(Game.CreateRect("darken", stamina, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero)), staminaSprite, new Color(0f, 0f, 0f, 0.3f));
        BuildBar(stamina, "stamina_", staminaSprite, new Color(1f, 0.9f, 0.1f));
        m_staminaBar2Slow = AddGuiBar(stamina.Find("stamina_slow"));
        m_staminaBar2Fast = AddGuiBar(stamina.Find("stamina_fast"));
        m_staminaText = AddText(Game.CreateRect("StaminaText", stamina, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(40f, 16f)), 12f);
        m_staminaAnimator = m_staminaBar2Root.gameObject.AddComponent<Animator>();

        m_adrenalineBarRoot = Game.CreateRect("adrenalinepanel", hudRoot, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 150f), new Vector2(200f, 10f));
        m_adrenalineAnimator = m_adrenalineBarRoot.gameObject.AddComponent<Animator>();

        m_gpRoot = Game.CreateRect("GuardianPower", hudRoot, Vector2.zero, Vector2.zero, new Vector2(260f, 30f), new Vector2(64f, 64f));
        m_gpRoot.pivot = Vector2.zero;
        m_gpRootPosition = m_gpRoot.anchoredPosition;
        m_gpIcon = AddImage(Game.CreateRect("Icon", m_gpRoot, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(48f, 48f)), null, Color.white);
        m_gpName = AddText(Game.CreateRect("Name", m_gpRoot, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, -10f), new Vector2(100f, 20f)), 14f);
        m_gpCooldown = AddText(Game.CreateRect("Cooldown", m_gpRoot, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(48f, 20f)), 14f);
        RectTransform quickSlots = Game.CreateRect("CDEV_QuickSlots", hudRoot, Vector2.zero, Vector2.zero, new Vector2(340f, 30f), new Vector2(200f, 64f));
        quickSlots.pivot = Vector2.zero;
    }

    private static RectTransform Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.sizeDelta = Vector2.zero;
        rect.anchoredPosition = Vector2.zero;
        return rect;
    }

    /// <summary>
    /// A bar: border, background, and slow and fast fills, each fill a child "bar" growing from
    /// the left.
    /// </summary>
    private static void BuildBar(RectTransform root, string prefix, Sprite sprite, Color fill)
    {
        AddImage(Game.CreateRect("border", root, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(4f, 4f)), sprite, Color.white);
        AddImage(Stretch(Game.CreateRect("bkg", root, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero)), sprite, new Color(0.2f, 0.2f, 0.2f));
        foreach (string part in new[] { "slow", "fast" })
        {
            RectTransform holder = Stretch(Game.CreateRect(prefix + part, root, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero));
            RectTransform bar = Game.CreateRect("bar", holder, new Vector2(0f, 0f), new Vector2(0f, 1f), Vector2.zero, new Vector2(root.rect.width, -4f));
            bar.pivot = new Vector2(0f, 0.5f);
            AddImage(bar, sprite, part == "slow" ? Color.white : fill);
        }
    }

    private static Image AddImage(RectTransform rect, Sprite sprite, Color color)
    {
        Image image = rect.gameObject.AddComponent<Image>();
        image.sprite = sprite;
        image.color = color;
        return image;
    }

    private static TMP_Text AddText(RectTransform rect, float size)
    {
        TMP_Text text = rect.gameObject.AddComponent<TMP_Text>();
        text.fontSize = size;
        return text;
    }

    private static GuiBar AddGuiBar(Transform holder)
    {
        GuiBar bar = holder.gameObject.AddComponent<GuiBar>();
        bar.SetWidth(((RectTransform)holder.Find("bar")).rect.width);
        return bar;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
            return;

        // Only the health text follows the player here, and the health bar's fill never changes.
        // The game's Hud moves its health bar with the player's health.
        m_healthText.text = Mathf.Max(0f, player.GetHealth()).ToString("0");
        UpdateStamina(player);
        UpdateAdrenaline(player);
        UpdateGuardianPower(player);
    }

    /// <summary>
    /// The stamina bars follow the player; the bar hides while stamina is full.
    /// </summary>
    private void UpdateStamina(Player player)
    {
        float stamina = player.GetStamina();
        float max = player.m_maxStamina;
        m_staminaAnimator.SetBool("Visible", stamina < max);
        m_staminaText.text = stamina.ToString("0");
        m_staminaBar2Slow.SetMaxValue(max);
        m_staminaBar2Slow.SetValue(stamina);
        m_staminaBar2Fast.SetMaxValue(max);
        m_staminaBar2Fast.SetValue(stamina);
    }

    /// <summary>
    /// The adrenaline bar shows while the player can hold adrenaline.
    /// </summary>
    private void UpdateAdrenaline(Player player)
    {
        bool visible = player.GetMaxAdrenaline() > 0f;
        m_adrenalineBarRoot.gameObject.SetActive(visible);
        // Only visibility is set here, and no adrenaline fill is drawn. The game's Hud also fills
        // the bar with the current adrenaline.
        m_adrenalineAnimator.SetBool("Visible", visible);
    }

    /// <summary>
    /// When the player's guardian power changes, its group is shown at its own place with the
    /// new name.
    /// </summary>
    private void UpdateGuardianPower(Player player)
    {
        if (player.m_guardianPower == m_gpPower)
            return;

        m_gpPower = player.m_guardianPower;
        m_gpName.text = m_gpPower;
        m_gpCooldown.text = "";
        // The icon is never set and the cooldown stays empty here. The game's Hud shows the
        // power's icon and counts down its cooldown.
        m_gpRoot.anchoredPosition = m_gpRootPosition;
    }
}

public class GuiBar : MonoBehaviour
{
    private float m_width;
    private float m_value = 1f;
    private float m_maxValue = 1f;
    private float m_smoothValue = 1f;
    private RectTransform m_bar;

    private void Awake()
    {
        m_bar = transform.Find("bar") as RectTransform;
    }

    /// <summary>
    /// The full width of the bar; the fill is that width times the share of the value.
    /// </summary>
    public void SetWidth(float width)
    {
        m_width = width;
        UpdateBar();
    }

    public void SetValue(float value)
    {
        m_value = value;
        UpdateBar();
    }

    public void SetMaxValue(float value)
    {
        m_maxValue = value;
        UpdateBar();
    }

    private void Update()
    {
        // The smoothed value never reaches the drawn fill, so the slow and fast bars always match
        // here. The game's GuiBar eases the shown value over time.
        m_smoothValue = Mathf.Lerp(m_smoothValue, m_value, Time.deltaTime * 5f);
    }

    private void UpdateBar()
    {
        float share = m_maxValue > 0f ? Mathf.Clamp01(m_value / m_maxValue) : 0f;
        m_bar.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, m_width * share);
    }
}

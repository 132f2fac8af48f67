/*
 * Plain stand-in for two of the game's (Valheim's) dialogs: the skills page and the compendium.
 * The game can't be had here: they build their rows and pages as plain objects, with the child
 * names and private fields the plug-in's patches look for, and draw nothing.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

/// <summary>The skills page: a "topic" heading and one row per skill, each with a "name" label.</summary>
public class SkillsDialog : MonoBehaviour
{
    private List<GameObject> m_elements = new List<GameObject>();
    private GameObject m_listRoot;

    private void Awake()
    {
        var topic = new GameObject("topic", typeof(RectTransform));
        topic.AddComponent<TextMeshProUGUI>().text = "$skills_topic";
        topic.transform.SetParent(transform);
        m_listRoot = new GameObject("SkillElements", typeof(RectTransform));
        m_listRoot.transform.SetParent(transform);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Player player)
    {
        foreach (var row in m_elements) Destroy(row);
        m_elements.Clear();
        foreach (var skill in player.GetSkills().GetSkillList())
        {
            var row = new GameObject("SkillElement", typeof(RectTransform));
            row.transform.SetParent(m_listRoot.transform);
            var name = new GameObject("name", typeof(RectTransform));
            name.AddComponent<TextMeshProUGUI>().text = "$skill_" + skill.m_info.m_skill.ToString().ToLowerInvariant();
            name.transform.SetParent(row.transform);
            var level = new GameObject("leveltext", typeof(RectTransform));
            level.AddComponent<TextMeshProUGUI>().text = Mathf.FloorToInt(skill.m_level).ToString();
            level.transform.SetParent(row.transform);
            m_elements.Add(row);
        }
    }
}

/// <summary>The compendium: one page per topic.</summary>
public class TextsDialog : MonoBehaviour
{
    public class TextInfo
    {
        public string m_topic, m_text;
        public TextInfo(string topic, string text) { m_topic = topic; m_text = text; }
    }

    private List<TextInfo> m_texts = new List<TextInfo>();
    public List<TextInfo> Texts => m_texts;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTextsList()
    {
        m_texts.Clear();
        m_texts.Add(new TextInfo("$inventory_texts", "$inventory_texts_info"));
    }
}

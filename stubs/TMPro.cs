// Stand-in for the TextMeshPro UI package (headless, no engine available): text labels, input
// fields and dropdowns as plain state that raises onValueChanged when a value changes.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Text : Behaviour
    {
        [SerializeField] private string m_Text = "";

        public string text
        {
            get => m_Text;
            set => m_Text = value;
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : Selectable
    {
        [SerializeField] private string m_Text = "";

        public UnityEvent<string> onValueChanged { get; } = new UnityEvent<string>();

        /// <summary>A different value raises onValueChanged (null reads as empty).</summary>
        public string text
        {
            get => m_Text;
            set
            {
                value ??= "";
                if (m_Text != value)
                {
                    m_Text = value;
                    onValueChanged.Invoke(value);
                }
            }
        }
    }

    public class TMP_Dropdown : Selectable
    {
        [SerializeField] private int m_Value;
        [SerializeField] private List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] private TMP_Text m_ItemText;

        public UnityEvent<int> onValueChanged { get; } = new UnityEvent<int>();

        /// <summary>A different value raises onValueChanged; it is not checked against the options.</summary>
        public int value
        {
            get => m_Value;
            set
            {
                if (m_Value != value)
                {
                    m_Value = value;
                    onValueChanged.Invoke(value);
                }
            }
        }

        public List<OptionData> options
        {
            get => m_Options;
            set => m_Options = value ?? new List<OptionData>();
        }

        /// <summary>The label of the item template (set by whoever builds the UI).</summary>
        public TMP_Text itemText
        {
            get => m_ItemText;
            set => m_ItemText = value;
        }

        public class OptionData
        {
            public OptionData()
            {
            }

            public OptionData(string text)
            {
                this.text = text;
            }

            public string text { get; set; }
        }
    }
}

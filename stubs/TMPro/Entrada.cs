// Stand-in for TextMesh Pro input: TMP_InputField (text, focus, typing with validation, submit), TMP_InputValidator and TMP_Dropdown.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Imitates TextMesh Pro input controls. The input field keeps its text cut to one line and to
    /// the character limit, and mirrors it into its label (stars for passwords) and its
    /// placeholder. It raises change and submit events, and typed characters pass through the
    /// validator or the content-type rules.
    /// </summary>
    [Serializable]
    public abstract class TMP_InputValidator : ScriptableObject
    {
        public abstract char Validate(ref string text, ref int pos, char ch);
    }

    public class TMP_InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum InputType { Standard, AutoCorrect, Password }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }

        string texto = "";
        TMP_Text componente;
        Graphic marcador;
        public SubmitEvent onSubmit { get; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; } = new OnChangeEvent();
        public string text { get => texto; set => PonerTexto(value, true); }
        public void SetTextWithoutNotify(string input) => PonerTexto(input, false);
        public TMP_Text textComponent { get => componente; set { componente = value; Etiqueta(); } }
        public Graphic placeholder { get => marcador; set { marcador = value; Etiqueta(); } }
        public RectTransform textViewport { get; set; }
        public ContentType contentType { get; set; }
        public InputType inputType { get; set; }
        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        public TMP_InputValidator inputValidator { get; set; }
        public bool onFocusSelectAll { get; set; } = true;
        public float pointSize { get; set; } = 14f;
        public Color caretColor { get; set; } = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        public bool customCaretColor { get; set; }
        public bool isFocused { get; private set; }

        void PonerTexto(string v, bool avisar)
        {
            v ??= "";
            if (lineType == LineType.SingleLine) v = v.Replace("\n", "").Replace("\r", "");
            if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
            if (v == texto) return;
            texto = v;
            Etiqueta();
            if (avisar) onValueChanged.Invoke(texto);
        }
        // The shown label: the text (masked for passwords) and the placeholder only while the text is empty.
        void Etiqueta()
        {
            if (componente != null) componente.text = contentType == ContentType.Password || inputType == InputType.Password ? new string('*', texto.Length) : texto;
            if (marcador != null) marcador.enabled = texto.Length == 0;
        }
        void Start() => Etiqueta();
        public void ForceLabelUpdate() => Etiqueta();

        public void ActivateInputField() { Select(); isFocused = true; }
        public void DeactivateInputField() => isFocused = false;
        internal override void AlSeleccionar() => isFocused = true;
        internal override void AlDeseleccionar() => DeactivateInputField();

        /// <summary>Console input: types the characters one by one as keystrokes (validation, limit); a newline submits a single-line field.</summary>
        public void Escribir(string caracteres)
        {
            if (!Pulsable) return;
            ActivateInputField();
            foreach (char ch in caracteres)
            {
                if (ch == '\n' && lineType != LineType.MultiLineNewline) { Enviar(); continue; }
                if (characterLimit > 0 && texto.Length >= characterLimit) continue;
                string t = texto; int pos = t.Length;
                if (inputValidator != null) { inputValidator.Validate(ref t, ref pos, ch); PonerTexto(t, true); }
                else if (Valido(ch, t)) PonerTexto(t + ch, true);
            }
        }
        /// <summary>Console input: Enter in the field, firing onSubmit with the text.</summary>
        public void Enviar() { if (Pulsable) onSubmit.Invoke(texto); }

        bool Valido(char ch, string t)
        {
            switch (contentType)
            {
                case ContentType.IntegerNumber: return char.IsDigit(ch) || (ch == '-' && t.Length == 0);
                case ContentType.DecimalNumber: return char.IsDigit(ch) || (ch == '-' && t.Length == 0) || (ch == '.' && !t.Contains('.'));
                case ContentType.Pin: return char.IsDigit(ch);
                case ContentType.Alphanumeric: return char.IsLetterOrDigit(ch);
                case ContentType.Name: return char.IsLetter(ch) || ch == ' ' || ch == '\'';
                case ContentType.EmailAddress: return char.IsLetterOrDigit(ch) || "!#$%&'*+-/=?^_`{|}~.@".IndexOf(ch) >= 0;
                default: return ch != '\n' || lineType == LineType.MultiLineNewline;
            }
        }
    }

    public class TMP_Dropdown : Selectable
    {
        /// <summary>
        /// Setting the value here only stores it; TMP_Dropdown refreshes its caption and raises
        /// onValueChanged.
        /// </summary>
        public int value { get; set; }
    }
}

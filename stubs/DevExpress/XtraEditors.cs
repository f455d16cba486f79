// Stand-in for the DevExpress WinForms suite's editors (DevExpress.XtraEditors and its Controls
// and Repository namespaces), built on the plain Windows Forms controls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.XtraEditors
{
    /// <summary>
    /// A text box. EditValueChanged follows every change of Text, from the user or from code.
    /// Off the UI thread Text reads a copy kept at each change, so a worker can read it.
    /// </summary>
    public class TextEdit : TextBox
    {
        private readonly RepositoryItemTextEdit properties;
        private string text = string.Empty;

        public event EventHandler EditValueChanged;

        public TextEdit()
        {
            properties = new RepositoryItemTextEdit(this);
        }

        public RepositoryItemTextEdit Properties
        {
            get { return properties; }
        }

        public override string Text
        {
            get { return InvokeRequired ? text : (base.Text ?? string.Empty); }
            set { base.Text = value; }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            text = base.Text ?? string.Empty;
            base.OnTextChanged(e);

            if (EditValueChanged != null)
            {
                EditValueChanged(this, e);
            }
        }
    }

    /// <summary>
    /// A drop-down list over Properties.Items. SelectedItem is the value an item wraps, and
    /// SelectedIndexChanged fires only when the index really changes, from the user or from code.
    /// SelectedIndex and SelectedItem are copies kept at each change, so a worker can read them.
    /// </summary>
    public class ComboBoxEdit : ComboBox
    {
        private readonly RepositoryItemComboBox properties;
        private int selectedIndex = -1;
        private object selectedItem;

        public ComboBoxEdit()
        {
            properties = new RepositoryItemComboBox(this);
        }

        public RepositoryItemComboBox Properties
        {
            get { return properties; }
        }

        public new int SelectedIndex
        {
            get { return selectedIndex; }
            set
            {
                if (value != selectedIndex && value >= -1 && value < properties.Items.Count)
                {
                    base.SelectedIndex = value;
                }
            }
        }

        public new object SelectedItem
        {
            get { return selectedItem; }
        }

        internal ComboBox.ObjectCollection ListItems
        {
            get { return base.Items; }
        }

        /// <summary>
        /// Called after the list is cleared, which can move the index without an event.
        /// </summary>
        internal void SyncSelectedIndex()
        {
            OnSelectedIndexChanged(EventArgs.Empty);
        }

        protected override void OnSelectedIndexChanged(EventArgs e)
        {
            int index = base.SelectedIndex;

            if (index == selectedIndex)
            {
                return;
            }

            object item = index >= 0 && index < properties.Items.Count ? properties.Items[index] : null;
            ComboBoxItem comboBoxItem = item as ComboBoxItem;

            selectedItem = comboBoxItem != null ? comboBoxItem.Value : item;
            selectedIndex = index;
            base.OnSelectedIndexChanged(e);
        }
    }

    /// <summary>
    /// A group box; Appearance.BackColor is applied at EndInit when UseBackColor is set.
    /// </summary>
    public class GroupControl : GroupBox, ISupportInitialize
    {
        private readonly AppearanceObject appearance = new AppearanceObject();

        public AppearanceObject Appearance
        {
            get { return appearance; }
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
            if (appearance.Options.UseBackColor)
            {
                BackColor = appearance.BackColor;
            }
        }
    }

    public class SimpleButton : Button
    {
    }

    public enum LabelAutoSizeMode
    {
        None,
        Vertical
    }

    /// <summary>
    /// A label. With AutoSizeMode Vertical it keeps its width and grows in height to wrap its text.
    /// </summary>
    public class LabelControl : Label
    {
        private LabelAutoSizeMode autoSizeMode = LabelAutoSizeMode.None;

        public LabelAutoSizeMode AutoSizeMode
        {
            get { return autoSizeMode; }
            set
            {
                autoSizeMode = value;
                FitHeight();
            }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            FitHeight();
        }

        private void FitHeight()
        {
            if (autoSizeMode == LabelAutoSizeMode.Vertical && Width > 0)
            {
                Height = TextRenderer.MeasureText(Text, Font, new Size(Width, 0), TextFormatFlags.WordBreak).Height;
            }
        }
    }

    public class PanelControl : Panel, ISupportInitialize
    {
        private BorderStyles borderStyle = BorderStyles.Default;

        public PanelControl()
        {
            base.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
        }

        public new BorderStyles BorderStyle
        {
            get { return borderStyle; }
            set
            {
                borderStyle = value;
                base.BorderStyle = value == BorderStyles.NoBorder ? System.Windows.Forms.BorderStyle.None : System.Windows.Forms.BorderStyle.FixedSingle;
            }
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }

    /// <summary>
    /// Shows a plain MessageBox.
    /// </summary>
    public static class XtraMessageBox
    {
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(text, caption, buttons, icon);
        }

        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            return MessageBox.Show(owner, text, caption, buttons, icon);
        }
    }
}

namespace DevExpress.XtraEditors.Controls
{
    public enum ButtonPredefines
    {
        Combo
    }

    public enum TextEditStyles
    {
        Standard,
        DisableTextEditor
    }

    public enum BorderStyles
    {
        Default,
        NoBorder
    }

    /// <summary>
    /// Wraps a value for a combo box list; the list shows the value's text.
    /// </summary>
    public class ComboBoxItem
    {
        private readonly object value;

        public ComboBoxItem(object value)
        {
            this.value = value;
        }

        public object Value
        {
            get { return value; }
        }

        public override string ToString()
        {
            return value == null ? string.Empty : value.ToString();
        }
    }

    /// <summary>
    /// The items of a combo box; changes show in the owning editor's list at once.
    /// </summary>
    public class ComboBoxItemCollection
    {
        private readonly List<object> items = new List<object>();
        private readonly ComboBoxEdit owner;

        internal ComboBoxItemCollection(ComboBoxEdit owner)
        {
            this.owner = owner;
        }

        public int Count
        {
            get { return items.Count; }
        }

        public object this[int index]
        {
            get { return items[index]; }
        }

        public void Add(object item)
        {
            items.Add(item);

            if (owner != null)
            {
                owner.ListItems.Add(item);
            }
        }

        public void AddRange(object[] newItems)
        {
            items.AddRange(newItems);

            if (owner != null)
            {
                owner.ListItems.AddRange(newItems);
            }
        }

        public void Clear()
        {
            items.Clear();

            if (owner != null)
            {
                owner.ListItems.Clear();
                owner.SyncSelectedIndex();
            }
        }

        public void BeginUpdate()
        {
            if (owner != null)
            {
                owner.BeginUpdate();
            }
        }

        public void EndUpdate()
        {
            if (owner != null)
            {
                owner.EndUpdate();
            }
        }
    }

    public class EditorButton
    {
        public EditorButton(ButtonPredefines kind)
        {
        }
    }

    /// <summary>
    /// Kept only: the Windows Forms combo box draws its own drop-down button.
    /// </summary>
    public class EditorButtonCollection : List<EditorButton>
    {
    }
}

namespace DevExpress.XtraEditors.Repository
{
    /// <summary>
    /// Settings of an editor, or of a ribbon editor when it has no owner.
    /// </summary>
    public class RepositoryItem : Component, ISupportInitialize
    {
        public string Name { get; set; }

        public bool AutoHeight { get; set; }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }

    public class RepositoryItemTextEdit : RepositoryItem
    {
        private readonly TextEdit owner;

        internal RepositoryItemTextEdit(TextEdit owner)
        {
            this.owner = owner;
        }

        public bool ReadOnly
        {
            get { return owner.ReadOnly; }
            set { owner.ReadOnly = value; }
        }
    }

    public class RepositoryItemComboBox : RepositoryItem
    {
        private readonly ComboBoxEdit owner;
        private readonly ComboBoxItemCollection items;
        private readonly EditorButtonCollection buttons = new EditorButtonCollection();
        private TextEditStyles textEditStyle = TextEditStyles.Standard;
        private int dropDownRows = 7;

        public RepositoryItemComboBox() : this(null)
        {
        }

        internal RepositoryItemComboBox(ComboBoxEdit owner)
        {
            this.owner = owner;
            items = new ComboBoxItemCollection(owner);
        }

        public ComboBoxItemCollection Items
        {
            get { return items; }
        }

        public EditorButtonCollection Buttons
        {
            get { return buttons; }
        }

        public TextEditStyles TextEditStyle
        {
            get { return textEditStyle; }
            set
            {
                textEditStyle = value;

                if (owner != null)
                {
                    owner.DropDownStyle = value == TextEditStyles.DisableTextEditor ? ComboBoxStyle.DropDownList : ComboBoxStyle.DropDown;
                }
            }
        }

        public int DropDownRows
        {
            get { return dropDownRows; }
            set
            {
                dropDownRows = value;

                if (owner != null)
                {
                    owner.MaxDropDownItems = Math.Max(1, Math.Min(100, value));
                }
            }
        }
    }

    /// <summary>
    /// Settings of ribbon editors the main form declares but never shows.
    /// </summary>
    public class RepositoryItemCheckEdit : RepositoryItem
    {
        public HorzAlignment GlyphAlignment { get; set; }
    }

    public class RepositoryItemRadioGroup : RepositoryItem
    {
    }
}

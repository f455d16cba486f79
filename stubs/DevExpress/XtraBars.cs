// Stand-in for the DevExpress WinForms suite's bars and ribbon (DevExpress.XtraBars and
// DevExpress.XtraBars.Ribbon): a plain tab strip, one tab per page holding its groups, with one
// button per item.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.XtraBars
{
    public delegate void ItemClickEventHandler(object sender, ItemClickEventArgs e);

    public class ItemClickEventArgs : EventArgs
    {
    }

    public enum BarItemPaintStyle
    {
        CaptionGlyph
    }

    /// <summary>
    /// A command shown as one button, named like the item; clicking it raises ItemClick. Caption
    /// and Enabled show on the button.
    /// </summary>
    public class BarItem : Component
    {
        private string caption = string.Empty;
        private bool enabled = true;
        private Button button;

        public event ItemClickEventHandler ItemClick;

        public string Name { get; set; }

        public int Id { get; set; }

        public int GroupIndex { get; set; }

        public Image LargeGlyph { get; set; }

        public BarItemPaintStyle PaintStyle { get; set; }

        public string Caption
        {
            get { return caption; }
            set
            {
                caption = value;

                if (button != null)
                {
                    button.Text = value;
                }
            }
        }

        public bool Enabled
        {
            get { return enabled; }
            set
            {
                if (enabled == value)
                {
                    return;
                }

                enabled = value;

                if (button != null)
                {
                    button.Enabled = value;
                }
            }
        }

        internal Button Button
        {
            get
            {
                if (button == null)
                {
                    button = new Button();
                    button.Name = Name;
                    button.Text = caption;
                    button.Enabled = enabled;
                    button.Image = LargeGlyph;
                    button.TextImageRelation = TextImageRelation.ImageAboveText;
                    button.AutoSize = true;
                    button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                    button.Click += delegate
                    {
                        if (ItemClick != null)
                        {
                            ItemClick(this, new ItemClickEventArgs());
                        }
                    };
                }

                return button;
            }
        }
    }

    public class BarButtonItem : BarItem
    {
    }

    public class BarCheckItem : BarItem
    {
    }
}

namespace DevExpress.XtraBars.Ribbon
{
    public class RibbonPageGroup : Component
    {
        private readonly List<BarItem> itemLinks = new List<BarItem>();
        private GroupBox box;

        public string Name { get; set; }

        public string Text { get; set; }

        public bool AllowTextClipping { get; set; }

        public List<BarItem> ItemLinks
        {
            get { return itemLinks; }
        }

        /// <summary>
        /// Built on first show, holding the buttons of the items linked by then.
        /// </summary>
        internal GroupBox Box
        {
            get
            {
                if (box == null)
                {
                    FlowLayoutPanel buttons = new FlowLayoutPanel();
                    buttons.WrapContents = false;
                    buttons.Location = new Point(3, 16);

                    foreach (BarItem item in itemLinks)
                    {
                        buttons.Controls.Add(item.Button);
                    }

                    buttons.Size = buttons.PreferredSize;

                    box = new GroupBox();
                    box.Name = Name;
                    box.Text = Text;
                    box.Size = new Size(Math.Max(buttons.Width, TextRenderer.MeasureText(Text, box.Font).Width + 10) + 6, buttons.Height + 20);
                    box.Controls.Add(buttons);
                }

                return box;
            }
        }
    }

    public class RibbonPage : Component
    {
        private readonly List<RibbonPageGroup> groups = new List<RibbonPageGroup>();

        public string Name { get; set; }

        public string Text { get; set; }

        public List<RibbonPageGroup> Groups
        {
            get { return groups; }
        }
    }

    /// <summary>
    /// Docks at the top: a tab per page, each showing that page's groups. It is built at EndInit
    /// (or when first shown); Minimized is kept but the groups always show.
    /// </summary>
    public class RibbonControl : Control, ISupportInitialize
    {
        private readonly List<BarItem> items = new List<BarItem>();
        private readonly List<RibbonPage> pages = new List<RibbonPage>();
        private readonly List<RepositoryItem> repositoryItems = new List<RepositoryItem>();
        private readonly Dictionary<RibbonPage, TabPage> pageTabs = new Dictionary<RibbonPage, TabPage>();
        private readonly TabControl tabs = new TabControl();
        private RibbonPage selectedPage;

        public RibbonControl()
        {
            Dock = DockStyle.Top;
            Height = 143;
            tabs.Dock = DockStyle.Fill;
            tabs.SelectedIndexChanged += delegate
            {
                if (tabs.SelectedTab != null)
                {
                    selectedPage = (RibbonPage)tabs.SelectedTab.Tag;
                }
            };
            Controls.Add(tabs);
        }

        public Image ApplicationIcon { get; set; }

        public int MaxItemId { get; set; }

        public bool Minimized { get; set; }

        public RibbonStatusBar StatusBar { get; set; }

        public List<BarItem> Items
        {
            get { return items; }
        }

        public List<RibbonPage> Pages
        {
            get { return pages; }
        }

        public List<RepositoryItem> RepositoryItems
        {
            get { return repositoryItems; }
        }

        public RibbonPage SelectedPage
        {
            get { return selectedPage; }
            set
            {
                TabPage tab;

                selectedPage = value;

                if (value != null && pageTabs.TryGetValue(value, out tab))
                {
                    tabs.SelectedTab = tab;
                }
            }
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
            Build();
        }

        protected override void OnCreateControl()
        {
            base.OnCreateControl();
            Build();
        }

        /// <summary>
        /// Adds a tab for each page that has none yet, holding the groups the page has by then.
        /// </summary>
        private void Build()
        {
            RibbonPage wanted = selectedPage;

            foreach (RibbonPage page in pages)
            {
                if (pageTabs.ContainsKey(page))
                {
                    continue;
                }

                FlowLayoutPanel groups = new FlowLayoutPanel();
                groups.Dock = DockStyle.Fill;
                groups.WrapContents = false;
                groups.AutoScroll = true;

                foreach (RibbonPageGroup group in page.Groups)
                {
                    groups.Controls.Add(group.Box);
                }

                TabPage tab = new TabPage(page.Text);
                tab.Name = page.Name;
                tab.Tag = page;
                tab.Controls.Add(groups);
                pageTabs.Add(page, tab);
                tabs.TabPages.Add(tab);
            }

            SelectedPage = wanted != null || pages.Count == 0 ? wanted : pages[0];
        }
    }

    public class RibbonStatusBar : Control
    {
        public RibbonStatusBar()
        {
            Dock = DockStyle.Bottom;
            Height = 25;
        }

        public RibbonControl Ribbon { get; set; }
    }

    public class RibbonForm : Form
    {
        public RibbonControl Ribbon { get; set; }

        public RibbonStatusBar StatusBar { get; set; }
    }
}

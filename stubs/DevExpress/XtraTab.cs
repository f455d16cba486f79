// Stand-in for the DevExpress WinForms suite's tab control (DevExpress.XtraTab): a panel that
// shows one page at a time under an optional row of page buttons.
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using DevExpress.Utils;

namespace DevExpress.XtraTab
{
    /// <summary>
    /// Event arguments for tab selection and a tab control that shows the selected page in a fill
    /// panel under a row of buttons, one per page, each made when its page is added; ShowTabHeader
    /// can only be set in this stub, while the DevExpress property can also be read.
    /// </summary>
    public delegate void TabPageChangingEventHandler(object sender, TabPageChangingEventArgs e);

    public delegate void TabPageChangedEventHandler(object sender, TabPageChangedEventArgs e);

    public class TabPageChangingEventArgs : TabPageChangedEventArgs
    {
        public TabPageChangingEventArgs(XtraTabPage prevPage, XtraTabPage page) : base(prevPage, page)
        {
        }
    }

    public class TabPageChangedEventArgs : System.EventArgs
    {
        private readonly XtraTabPage prevPage;
        private readonly XtraTabPage page;

        public TabPageChangedEventArgs(XtraTabPage prevPage, XtraTabPage page)
        {
            this.prevPage = prevPage;
            this.page = page;
        }

        public XtraTabPage PrevPage
        {
            get { return prevPage; }
        }

        public XtraTabPage Page
        {
            get { return page; }
        }
    }

    public class XtraTabPage : Panel
    {
    }

    /// <summary>
    /// The pages of a tab control, in order; adding one puts it into the control.
    /// </summary>
    public class XtraTabPageCollection : IEnumerable
    {
        private readonly List<XtraTabPage> pages = new List<XtraTabPage>();
        private readonly XtraTabControl owner;

        internal XtraTabPageCollection(XtraTabControl owner)
        {
            this.owner = owner;
        }

        public int Count
        {
            get { return pages.Count; }
        }

        public XtraTabPage this[int index]
        {
            get { return pages[index]; }
        }

        public int IndexOf(XtraTabPage page)
        {
            return pages.IndexOf(page);
        }

        public void Add(XtraTabPage page)
        {
            pages.Add(page);
            owner.PageAdded(page);
        }

        public void AddRange(XtraTabPage[] newPages)
        {
            foreach (XtraTabPage page in newPages)
            {
                Add(page);
            }
        }

        public IEnumerator GetEnumerator()
        {
            return pages.GetEnumerator();
        }
    }

    /// <summary>
    /// Shows the selected page only. SelectedPageChanging and then SelectedPageChanged fire when
    /// the selection moves, but not between BeginInit and EndInit. A page selected before it is
    /// added is selected when it is added.
    /// </summary>
    public class XtraTabControl : Control, ISupportInitialize
    {
        private readonly XtraTabPageCollection tabPages;
        private readonly Panel pageArea = new Panel();
        private readonly FlowLayoutPanel header = new FlowLayoutPanel();
        private int selectedIndex = -1;
        private XtraTabPage pendingPage;
        private bool initializing;

        public event TabPageChangingEventHandler SelectedPageChanging;
        public event TabPageChangedEventHandler SelectedPageChanged;

        public XtraTabControl()
        {
            tabPages = new XtraTabPageCollection(this);
            pageArea.Dock = DockStyle.Fill;
            header.Dock = DockStyle.Top;
            header.AutoSize = true;
            Controls.Add(pageArea);
            Controls.Add(header);
        }

        public XtraTabPageCollection TabPages
        {
            get { return tabPages; }
        }

        public DefaultBoolean ShowTabHeader
        {
            set { header.Visible = value != DefaultBoolean.False; }
        }

        public int SelectedTabPageIndex
        {
            get { return selectedIndex; }
            set { SelectPage(value); }
        }

        public XtraTabPage SelectedTabPage
        {
            get
            {
                int index = selectedIndex;

                return index >= 0 ? tabPages[index] : null;
            }
            set
            {
                int index = tabPages.IndexOf(value);

                if (index < 0)
                {
                    pendingPage = value;
                }
                else
                {
                    SelectPage(index);
                }
            }
        }

        public void BeginInit()
        {
            initializing = true;
        }

        public void EndInit()
        {
            initializing = false;
            pendingPage = null;
        }

        internal void PageAdded(XtraTabPage page)
        {
            page.Dock = DockStyle.Fill;
            page.Visible = false;
            pageArea.Controls.Add(page);

            Button button = new Button();
            button.AutoSize = true;
            button.Text = page.Text;
            page.TextChanged += delegate { button.Text = page.Text; };
            button.Click += delegate { SelectedTabPage = page; };
            header.Controls.Add(button);

            if (page == pendingPage)
            {
                pendingPage = null;
                SelectPage(tabPages.Count - 1);
            }
            else if (selectedIndex < 0)
            {
                SelectPage(tabPages.Count - 1);
            }
        }

        private void SelectPage(int index)
        {
            if (index == selectedIndex || index < 0 || index >= tabPages.Count)
            {
                return;
            }

            XtraTabPage prevPage = SelectedTabPage;
            XtraTabPage page = tabPages[index];

            if (!initializing && SelectedPageChanging != null)
            {
                SelectedPageChanging(this, new TabPageChangingEventArgs(prevPage, page));
            }

            selectedIndex = index;
            page.Visible = true;

            if (prevPage != null)
            {
                prevPage.Visible = false;
            }

            if (!initializing && SelectedPageChanged != null)
            {
                SelectedPageChanged(this, new TabPageChangedEventArgs(prevPage, page));
            }
        }
    }
}

/*
 * Options dialog that gathers every page from UIEnvironment.ApplicationMenu.OptionsPages, groups
 * them by GroupCaption under header rows in a custom list box, and shows the selected page's
 * control in the content panel. The constructor grows the form so the largest page minimum size
 * fits, resets every page, and preselects the page whose Id matches the argument. An Idle handler
 * keeps the Apply/Reset/Default buttons, the title asterisk and the list captions in step with
 * page edits; it is unsubscribed when the form closes. OK applies every modified page without
 * errors, while the other three buttons act only on the active page.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using ABB.Robotics.RobotStudio.Environment;

namespace ValleTia.StudioAppFramework
{
    #region OptionsForm

    internal class OptionsForm : Form
    {
        private System.ComponentModel.IContainer components;
        private Panel panelList;
        private Panel panelContents;
        private Button buttonOK;
        private Button buttonCancel;
        private Button buttonDefault;
        private Button buttonReset;
        private Button buttonApply;
        private GradientLabel gradientLabel1;
        private FlowLayoutPanel flowLayoutPanel1;

        /// <summary>
        /// Always set together in SetActivePage; _activeControl is the page control currently
        /// hosted in panelContents.
        /// </summary>
        private IOptionsPage _activePage;
        private Control _activeControl;

        private CustomListBox _listBox;

        public OptionsForm(string pageID)
        {
            InitializeComponent();

            CustomListBoxItem initialSelectedItem = null;

            // Create the list box
            _listBox = new CustomListBox();
            _listBox.Dock = DockStyle.Fill;
           
            // Build map of group name -> option pages
            List<string> groups = new List<string>();
            // The separate groups list keeps groups in the order their first page appears, which
            // sets the list order below.
            Dictionary<string /*Group*/, List<IOptionsPage>> pagesInGroup = new Dictionary<string, List<IOptionsPage>>();
            foreach (IOptionsPage page in UIEnvironment.ApplicationMenu.OptionsPages)
            {
                string group = page.GroupCaption;

                List<IOptionsPage> pages = null;
                pagesInGroup.TryGetValue(group, out pages);

                // TryGetValue leaves pages null for an unseen group, so a new list is made and the
                // group is recorded once.
                if (pages == null)
                {
                    pages = new List<IOptionsPage>();
                    pagesInGroup.Add(group, pages);
                    groups.Add(group);
                }

                pages.Add(page);

                // Use the current size as minimum size if none is set
                if (page.PageControl.MinimumSize.IsEmpty)
                    page.PageControl.MinimumSize = page.PageControl.Size;

                // Increase the max width if necessary
                int increaseWidth = page.PageControl.MinimumSize.Width - panelContents.ClientSize.Width;
                // Example: a page minimum width of 500 against a content client width of 420
                // widens the form by 80.
                if (increaseWidth > 0)
                    Width += increaseWidth;

                // Increase the max height if necessary
                int increaseHeight = page.PageControl.MinimumSize.Height - (flowLayoutPanel1.Top - gradientLabel1.Bottom);
                // The room given to a page is the gap between the description label's bottom and
                // the button row's top, the same area SetActivePage sizes the page to.
                if (increaseHeight > 0)
                    Height += increaseHeight;

                // Reset control
                page.Reset();
            }

            MinimumSize = Size; // Relock minimum size in case that we were expanded by the page controls
           
            // Add the pages to the list in order
            foreach (string group in groups)
            {
                // Each group gets one header row, followed by its pages in their original order.
                _listBox.Items.Add(new CustomListBoxHeaderItem(group, ""));

                List<IOptionsPage> pages = pagesInGroup[group];
                foreach (IOptionsPage page in pages)
                {
                    CustomListBoxItem btn = new CustomListBoxItem(page.Caption, null, page);
                    _listBox.Items.Add(btn);

                    // The first page is selected by default. A page whose Id equals pageID
                    // replaces it, so an unmatched or null pageID leaves the first page selected.
                    if (initialSelectedItem == null || page.Id == pageID)
                        initialSelectedItem = btn;
                }
            }
            panelList.Controls.Add(_listBox);
            // The handler is attached before SelectedItem is set, so if the list raises the event
            // on assignment, the initial page is shown through SetActivePage.
            _listBox.SelectedItemChanged += new EventHandler(_listBox_SelectedItemChanged);

            _listBox.SelectedItem = initialSelectedItem;

            // Start listening for changes in the pages
            UIEnvironment.Idle += new EventHandler(Application_Idle);

            // Update state so we show the proper initial state!
            UpdateFormState();
        }

        protected override void OnClosed(EventArgs e)
        {
            // The form might linger on in a list of event handlers for some form of UIApplication.Idle event, so we must unregister forcefully here when the form is closed, to avoid issues later on!
            UIEnvironment.Idle -= Application_Idle;

            base.OnClosed(e);
        }

        /// <summary>
        /// Runs on every idle tick, so edits inside a page control show up in the buttons and
        /// asterisks without any per-page change event.
        /// </summary>
        private void Application_Idle(object sender, EventArgs e)
        {
            UpdateFormState();
        }

        private void UpdateFormState()
        {
            // With no active page, all three page buttons are disabled and the title is left as it
            // is.
            if (_activePage == null)
            {
                buttonApply.Enabled = false;
                buttonReset.Enabled = false;
                buttonDefault.Enabled = false;
                return;
            }

            // Apply needs unsaved changes and no errors; Reset needs only changes; Default is
            // always allowed.
            buttonApply.Enabled = _activePage.Modified && !_activePage.HasErrors();
            buttonReset.Enabled = _activePage.Modified;
            buttonDefault.Enabled = true;

            // Add * to title to indicate that the dialog has unsaved changes
            Text = Properties.Resources.Options;
            // The asterisk reflects all pages, not just the active one.
            if (HasChanges())
                Text += "*";

            UpdateListItemState(_activePage);
        }

        private void SetActivePage(IOptionsPage page)
        {
            // Selecting the page that is already active does nothing, so its control is not
            // removed and re-added.
            if (page == _activePage)
                return;

            if (_activePage != null)
            {
                // Update state of list-item so it will have a caption with or without a *, indicating that the page has changes
                UpdateListItemState(_activePage);

                // Only the control leaves the panel. The page object keeps its state, so unsaved
                // edits are still there when the user returns to it.
                panelContents.Controls.Remove(_activeControl);
                _activeControl = null;
                gradientLabel1.Text = "";
            }

            _activePage = page;

            if (_activePage != null)
            {
                // Make the page control fill the available area
                _activeControl = _activePage.PageControl;
                _activeControl.Location = new Point(0, gradientLabel1.Bottom);
                // Fills the gap between the label and the button row; the anchors then let it
                // follow the panel when the form is resized.
                _activeControl.Size = new Size(panelContents.ClientSize.Width, flowLayoutPanel1.Top - gradientLabel1.Bottom);
                _activeControl.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom;

                // Activate the page
                panelContents.Controls.Add(_activeControl);

                gradientLabel1.Text = _activePage.Description;
            }

            UpdateFormState();
        }

        void _listBox_SelectedItemChanged(object sender, EventArgs e)
        {
            // A null selection keeps the current page on screen.
            if (_listBox.SelectedItem != null)
                SetActivePage((IOptionsPage)_listBox.SelectedItem.Tag);
        }

        #region Event handlers

        /// <summary>
        /// Every page is checked, not only the visited ones. Pages with errors are skipped and
        /// their changes are not applied. The button's DialogResult then closes the dialog.
        /// </summary>
        private void buttonOK_Click(object sender, EventArgs e)
        {
            // Check all pages for changes once more; we want to make sure that if one page has modified another page, that page is also applied!
            foreach (IOptionsPage page in UIEnvironment.ApplicationMenu.OptionsPages)
            {
                if (page.HasErrors())
                    continue;

                if (page.Modified)
                    page.Apply();
            }
        }


        private void buttonApply_Click(object sender, EventArgs e)
        {
            if (_activePage != null)
                _activePage.Apply();
        }

        private void buttonReset_Click(object sender, EventArgs e)
        {
            if (_activePage != null)
                _activePage.Reset();
        }

        private void buttonDefault_Click(object sender, EventArgs e)
        {
            if (_activePage != null)
                _activePage.SetDefault();
        }

        #endregion

        /// <summary>
        /// True as soon as any page reports Modified.
        /// </summary>
        private bool HasChanges()
        {
            foreach (IOptionsPage page in UIEnvironment.ApplicationMenu.OptionsPages)
            {
                if (page.Modified)
                    return true;
            }

            return false;
        }


        private void UpdateListItemState(IOptionsPage page)
        {
            if (page == null)
                return;

            foreach (CustomListBoxItem itm in _listBox.Items)
            {
                if (itm.Tag == page)
                {
                    string shown = itm.Caption;
                    // The caption is rebuilt from page.Caption each time, so the asterisk is never
                    // doubled. Example: "General" becomes "General*" while modified and "General"
                    // again after Apply or Reset.
                    itm.Caption = page.Caption;

                    if (page.Modified)
                        itm.Caption += "*";
                    // The list box draws captions only when painted.
                    if (itm.Caption != shown)
                        _listBox.Invalidate();
                }
            }
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Layout, sizes and texts come from the form's resources through ApplyResources. OK and
        /// Cancel close the dialog through their DialogResult values.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(OptionsForm));
            this.panelList = new System.Windows.Forms.Panel();
            this.panelContents = new System.Windows.Forms.Panel();
            this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
            this.buttonApply = new System.Windows.Forms.Button();
            this.buttonReset = new System.Windows.Forms.Button();
            this.buttonDefault = new System.Windows.Forms.Button();
            this.gradientLabel1 = new ValleTia.StudioAppFramework.GradientLabel();
            this.buttonOK = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.panelContents.SuspendLayout();
            this.flowLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelList
            // 
            resources.ApplyResources(this.panelList, "panelList");
            this.panelList.BackColor = System.Drawing.SystemColors.Window;
            this.panelList.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panelList.ForeColor = System.Drawing.Color.Gray;
            this.panelList.Name = "panelList";
            // 
            // panelContents
            // 
            resources.ApplyResources(this.panelContents, "panelContents");
            this.panelContents.BackColor = System.Drawing.SystemColors.Window;
            this.panelContents.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panelContents.Controls.Add(this.flowLayoutPanel1);
            this.panelContents.Controls.Add(this.gradientLabel1);
            this.panelContents.Name = "panelContents";
            // 
            // flowLayoutPanel1
            // 
            this.flowLayoutPanel1.Controls.Add(this.buttonApply);
            this.flowLayoutPanel1.Controls.Add(this.buttonReset);
            this.flowLayoutPanel1.Controls.Add(this.buttonDefault);
            resources.ApplyResources(this.flowLayoutPanel1, "flowLayoutPanel1");
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            // 
            // buttonApply
            // 
            resources.ApplyResources(this.buttonApply, "buttonApply");
            this.buttonApply.Name = "buttonApply";
            this.buttonApply.UseVisualStyleBackColor = true;
            this.buttonApply.Click += new System.EventHandler(this.buttonApply_Click);
            // 
            // buttonReset
            // 
            resources.ApplyResources(this.buttonReset, "buttonReset");
            this.buttonReset.Name = "buttonReset";
            this.buttonReset.UseVisualStyleBackColor = true;
            this.buttonReset.Click += new System.EventHandler(this.buttonReset_Click);
            // 
            // buttonDefault
            // 
            resources.ApplyResources(this.buttonDefault, "buttonDefault");
            this.buttonDefault.Name = "buttonDefault";
            this.buttonDefault.UseVisualStyleBackColor = true;
            this.buttonDefault.Click += new System.EventHandler(this.buttonDefault_Click);
            // 
            // gradientLabel1
            // 
            resources.ApplyResources(this.gradientLabel1, "gradientLabel1");
            this.gradientLabel1.Name = "gradientLabel1";
            // 
            // buttonOK
            // 
            resources.ApplyResources(this.buttonOK, "buttonOK");
            this.buttonOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // buttonCancel
            // 
            resources.ApplyResources(this.buttonCancel, "buttonCancel");
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            // 
            // OptionsForm
            // 
            this.AcceptButton = this.buttonOK;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.ControlBox = false;
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.panelContents);
            this.Controls.Add(this.panelList);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "OptionsForm";
            this.ShowInTaskbar = false;
            this.panelContents.ResumeLayout(false);
            this.flowLayoutPanel1.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion
    }
    #endregion
}

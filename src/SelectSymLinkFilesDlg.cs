/*
 * Shows the external files in a window that does not block the caller and is reused for each
 * solution. Each file has a checkbox, and a drop-down picks the link or copy action. ShowList
 * fills the rows and shows the window. It pre-checks only rows whose target exists and whose
 * destination is missing, and greys the rest. OK raises ItemsSelected with the checked mappings,
 * the Disable state and the action. Closing by any route clears the rows and the checkbox and
 * hides the window without disposing it. OK is enabled only while a row is checked or Disable is
 * set, and this is recomputed after each change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AlphaOmega.Windows.Forms;
using PluginDTE.SymLink.Data;


namespace PluginDTE.SymLink
{
    internal class SelectSymLinkFilesDlg : Form
    {
        /// <summary>
        /// Invoked only from bnOk_Click, which checks it for null first.
        /// </summary>
        public EventHandler<SelectedItemsEventArgs> ItemsSelected;

        private System.ComponentModel.IContainer components;
        private Button bnOk;
        private ListView lvFiles;
        private ColumnHeader colLinkPath;
        private ColumnHeader colTargetPath;
        private CheckBox cbDisableForSolution;
        private ErrorProvider error;
        private ComboBox ddlLinkType;
        private ColumnHeader colDateModified;

        private SystemImageList SmallImageList { get; set; }

        public SelectSymLinkFilesDlg(ActionType action)
        {
            InitializeComponent();

            SmallImageList = new SystemImageList(SystemImageListSize.SmallIcons);
            SystemImageListHelper.SetImageList(lvFiles, SmallImageList, false);

            // The drop-down lists every ActionType value, and the given one is preselected.
            ddlLinkType.DataSource = Enum.GetValues(typeof (ActionType));
            ddlLinkType.SelectedItem = action;
        }

        public void ShowList(FileMappingItem[] externalFiles)
        {
            var items = new List<ListViewItem>(externalFiles.Length);

            foreach (FileMappingItem item in externalFiles)
            {
                // Creating one empty sub-item per column lets the cells below be set by column
                // Index in any order.
                var lvi = new ListViewItem(new string[lvFiles.Columns.Count]);

                // For example, a row whose target exists and whose destination is missing starts
                // checked. A row whose destination already exists, or whose target is gone, starts
                // unchecked and grey.
                if (!item.DestinationFileExists && item.TargetExists)
                    lvi.Checked = true;
                else
                    lvi.ForeColor = Color.Gray;

                lvi.SubItems[colTargetPath.Index].Text = item.TargetPath;
                lvi.SubItems[colLinkPath.Index].Text = item.VirtualPath;
                // The Modified cell stays empty when the target is missing.
                if (item.TargetExists)
                    lvi.SubItems[colDateModified.Index].Text = item.TargetModifiedDate.ToString();

                // The mapping is kept in Tag and read back by CollectSelectedFiles and
                // lvFiles_ItemChecked.
                lvi.Tag = item;

                items.Add(lvi);
            } 

            lvFiles.Items.AddRange(items.ToArray());
            lvFiles.AutoResizeColumns(ColumnHeaderAutoResizeStyle.ColumnContent);
            // Unchecked rows raise no ItemChecked, so OK would keep the previous list's state.
            cbDisableForSolution_CheckedChanged(this, EventArgs.Empty);

            // The title takes the solution folder from the first item, so an empty array would
            // throw here.
            Text = String.Join(" - ", new[] {"External Files", externalFiles[0].SolutionPath});
            
            // Show does not block, so this returns at once and the result arrives later through
            // bnOk_Click.
            Show();
        }

        private void bnOk_Click(object sender, EventArgs e)
        {
            var disableForSolution = cbDisableForSolution.Checked;
            // The checked files must be copied into a list before Close, because OnClosing clears
            // the rows that the lazy enumerator reads.
            var selectedFiles = new List<FileMappingItem>(CollectSelectedFiles());
            var action = (ActionType) ddlLinkType.SelectedItem;

            ItemsSelected?.Invoke(this, new SelectedItemsEventArgs(selectedFiles.ToArray(), disableForSolution, action));
            Close();
        }

        private void bnCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Cancels the close and hides the window, so the instance survives for the next solution.
        /// Rows and Disable are cleared so ShowList starts empty for the next solution.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            lvFiles.Items.Clear();
            cbDisableForSolution.Checked = false;

            e.Cancel = true;
            Hide();

            base.OnClosing(e);
        }

        private IEnumerable<FileMappingItem> CollectSelectedFiles()
        {
            foreach (ListViewItem lvi in lvFiles.CheckedItems)
            {
                yield return (FileMappingItem) lvi.Tag;
            }
        }

        private void lvFiles_ItemChecked(object sender, ItemCheckedEventArgs e)
        {
            var item = (FileMappingItem) e.Item.Tag;

            // The error icon reflects only the row just changed. Checking a valid row, or
            // unchecking any row, clears the icon even if other invalid rows remain checked.
            if (e.Item.Checked && item.DestinationFileExists)
            {
                error.SetError(bnOk, String.Format("Destination file {0} already exists", item.DestinationFilePath));
            }
            else if (e.Item.Checked && !item.TargetExists)
            {
                error.SetError(bnOk, String.Format("Source file {0} not found", item.TargetPath));
            }
            else
            {
                error.SetError(bnOk, String.Empty);
            }

            cbDisableForSolution_CheckedChanged(sender, e);
        }

        private void cbDisableForSolution_CheckedChanged(object sender, EventArgs e)
        {
            // Starting from the Disable state lets OK be pressed with no rows checked, so the user
            // can turn off the scan alone.
            bool hasCheckedFiles = cbDisableForSolution.Checked;

            foreach (ListViewItem item in lvFiles.Items)
            {
                if (item == null) continue;

                if (item.Checked)
                {
                    hasCheckedFiles = true;
                    break;
                }
            }
            bnOk.Enabled = hasCheckedFiles;
        }

        #region Windows Form Designer generated code

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The columns are added as Link, Modified, Target but shown as Link, Target, Modified.
        /// ShowList uses Index, which follows the order they were added, so the display order does
        /// not affect which cell gets which value.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.bnOk = new System.Windows.Forms.Button();
            this.lvFiles = new System.Windows.Forms.ListView();
            this.colLinkPath = new System.Windows.Forms.ColumnHeader();
            this.colDateModified = new System.Windows.Forms.ColumnHeader();
            this.colTargetPath = new System.Windows.Forms.ColumnHeader();
            this.cbDisableForSolution = new System.Windows.Forms.CheckBox();
            this.error = new System.Windows.Forms.ErrorProvider(this.components);
            this.ddlLinkType = new System.Windows.Forms.ComboBox();
            Button bnCancel = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.error)).BeginInit();
            this.SuspendLayout();
            // 
            // bnCancel
            // 
            bnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            bnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            bnCancel.Location = new System.Drawing.Point(397, 226);
            bnCancel.Name = "bnCancel";
            bnCancel.Size = new System.Drawing.Size(75, 23);
            bnCancel.TabIndex = 3;
            bnCancel.Text = "&Cancel";
            bnCancel.UseVisualStyleBackColor = true;
            bnCancel.Click += new System.EventHandler(this.bnCancel_Click);
            // 
            // bnOk
            // 
            this.bnOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.bnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.error.SetIconAlignment(this.bnOk, System.Windows.Forms.ErrorIconAlignment.MiddleLeft);
            this.bnOk.Location = new System.Drawing.Point(316, 226);
            this.bnOk.Name = "bnOk";
            this.bnOk.Size = new System.Drawing.Size(75, 23);
            this.bnOk.TabIndex = 2;
            this.bnOk.Text = "&OK";
            this.bnOk.UseVisualStyleBackColor = true;
            this.bnOk.Click += new System.EventHandler(this.bnOk_Click);
            // 
            // lvFiles
            // 
            this.lvFiles.AllowColumnReorder = true;
            this.lvFiles.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.lvFiles.CheckBoxes = true;
            this.lvFiles.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colLinkPath,
            this.colDateModified,
            this.colTargetPath});
            this.lvFiles.FullRowSelect = true;
            this.lvFiles.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.lvFiles.HideSelection = false;
            this.lvFiles.Location = new System.Drawing.Point(12, 12);
            this.lvFiles.MultiSelect = false;
            this.lvFiles.Name = "lvFiles";
            this.lvFiles.Size = new System.Drawing.Size(460, 208);
            this.lvFiles.TabIndex = 0;
            this.lvFiles.UseCompatibleStateImageBehavior = false;
            this.lvFiles.View = System.Windows.Forms.View.Details;
            this.lvFiles.ItemChecked += new System.Windows.Forms.ItemCheckedEventHandler(this.lvFiles_ItemChecked);
            // 
            // colLinkPath
            // 
            this.colLinkPath.Text = "Link";
            // 
            // colDateModified
            // 
            this.colDateModified.DisplayIndex = 2;
            this.colDateModified.Text = "Modified";
            // 
            // colTargetPath
            // 
            this.colTargetPath.DisplayIndex = 1;
            this.colTargetPath.Text = "Target";
            // 
            // cbDisableForSolution
            // 
            this.cbDisableForSolution.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.cbDisableForSolution.AutoSize = true;
            this.cbDisableForSolution.Location = new System.Drawing.Point(12, 230);
            this.cbDisableForSolution.Name = "cbDisableForSolution";
            this.cbDisableForSolution.Size = new System.Drawing.Size(61, 17);
            this.cbDisableForSolution.TabIndex = 1;
            this.cbDisableForSolution.Text = "&Disable";
            this.cbDisableForSolution.UseVisualStyleBackColor = true;
            this.cbDisableForSolution.CheckedChanged += new System.EventHandler(this.cbDisableForSolution_CheckedChanged);
            // 
            // error
            // 
            this.error.ContainerControl = this;
            // 
            // ddlLinkType
            // 
            this.ddlLinkType.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.ddlLinkType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.ddlLinkType.FormattingEnabled = true;
            this.ddlLinkType.Location = new System.Drawing.Point(189, 226);
            this.ddlLinkType.Name = "ddlLinkType";
            this.ddlLinkType.Size = new System.Drawing.Size(121, 21);
            this.ddlLinkType.TabIndex = 4;
            // 
            // SelectSymLinkFilesDlg
            // 
            this.AcceptButton = this.bnOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = bnCancel;
            this.ClientSize = new System.Drawing.Size(484, 261);
            this.Controls.Add(this.ddlLinkType);
            this.Controls.Add(this.cbDisableForSolution);
            this.Controls.Add(this.lvFiles);
            this.Controls.Add(this.bnOk);
            this.Controls.Add(bnCancel);
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(900, 500);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(260, 145);
            this.Name = "SelectSymLinkFilesDlg";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "External Files";
            ((System.ComponentModel.ISupportInitialize)(this.error)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion

    }
}

/*
 * Shows a dialog that lists logged errors, one row per dictionary key with its error message, and
 * on OK optionally passes a summary to the supplied crash-report callback before closing. Rows are
 * taken from the dictionary once, in the constructor. The same dictionary is kept and read again
 * when OK is clicked, so the report reflects its contents at that moment. ErrorInfo is a value
 * type holding the message plus error and console output text, with value equality over all three
 * strings. On a mobile build the window icon is loaded from mobile.ico in the executable's folder.
 */
using BelroNex.Context;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace BelroNex.Forms
{
    public class FormProcessLog : BaseForm
    {
        /// <summary>
        /// Shared with the caller and read both when the list is filled and when the report is
        /// built.
        /// </summary>
        private readonly ConcurrentDictionary<string, ErrorInfo> logs;
        private readonly Action<string> sendCrashReport;

        public FormProcessLog(ConcurrentDictionary<string, ErrorInfo> logs, Action<string> sendCrashReport)
        {
            InitializeComponent();

            // The icon path is built from the executable's directory, so mobile.ico is expected to
            // sit beside the executable.
            if (CoreCtx.IsMobile)
            {
                var f = new FileInfo(Application.ExecutablePath);
                this.Icon = new Icon(f.Directory.FullName + @"\mobile.ico");
            }

            // Each key becomes the first column and its ErrorMessage the second; the ListView's
            // ascending sort orders rows by key, whatever order the dictionary enumerates in.
            foreach (var item in logs.Keys)
            {
                var lvi = new ListViewItem(item);
                lvi.SubItems.Add(logs[item].ErrorMessage);
                ListView1.Items.Add(lvi);
            }

            this.logs = logs;
            this.sendCrashReport = sendCrashReport;
        }

        /// <summary>
        /// Equality, hashing and ToString cover all three strings, so two entries with the same
        /// message but different outputs are unequal.
        /// </summary>
        public struct ErrorInfo : IEquatable<ErrorInfo>
        {
            public string ErrorMessage { readonly get; set; }
            public string ErrorOutput { readonly get; set; }
            public string ConsoleOutput { readonly get; set; }

            public ErrorInfo(string ErrorMessage, string ErrorOutput, string ConsoleOutput)
            {
                this.ErrorMessage = ErrorMessage;
                this.ErrorOutput = ErrorOutput;
                this.ConsoleOutput = ConsoleOutput;
            }

            public override readonly string ToString()
            {
                StringBuilder builder = new StringBuilder();
                builder.Append("ErrorInfo");
                builder.Append(" { ");
                // PrintMembers always returns true, so the output reads like ErrorInfo {
                // ErrorMessage = a, ErrorOutput = b, ConsoleOutput = c } with a space before the
                // closing brace; null members print as nothing.
                if (PrintMembers(builder))
                {
                    builder.Append(' ');
                }

                builder.Append('}');
                return builder.ToString();
            }

            private readonly bool PrintMembers(StringBuilder builder)
            {
                builder.Append("ErrorMessage = ");
                builder.Append(this.ErrorMessage);
                builder.Append(", ErrorOutput = ");
                builder.Append(this.ErrorOutput);
                builder.Append(", ConsoleOutput = ");
                builder.Append(this.ConsoleOutput);
                return true;
            }

            public static bool operator !=(ErrorInfo left, ErrorInfo right)
            {
                return !(left == right);
            }

            public static bool operator ==(ErrorInfo left, ErrorInfo right)
            {
                return left.Equals(right);
            }

            public override readonly int GetHashCode()
            {
                // Combines the three string hashes in member order; the default comparer hashes
                // null as 0, so null members are allowed.
                return (EqualityComparer<string>.Default.GetHashCode(this.ErrorMessage) * -1521134295 +
                        EqualityComparer<string>.Default.GetHashCode(this.ErrorOutput)) * -1521134295 +
                        EqualityComparer<string>.Default.GetHashCode(this.ConsoleOutput);
            }

            public override readonly bool Equals(object obj)
            {
                return obj is ErrorInfo other && Equals(other);
            }

            public readonly bool Equals(ErrorInfo other)
            {
                // Compares each member with ordinal string equality, where null equals only null.
                return EqualityComparer<string>.Default.Equals(this.ErrorMessage, other.ErrorMessage) &&
                    EqualityComparer<string>.Default.Equals(this.ErrorOutput, other.ErrorOutput) &&
                    EqualityComparer<string>.Default.Equals(this.ConsoleOutput, other.ConsoleOutput);
            }

            /// <summary>
            /// Lets callers unpack an entry in one step, as in var (msg, err, con) = info;.
            /// </summary>
            public readonly void Deconstruct(out string ErrorMessage, out string ErrorOutput, out string ConsoleOutput)
            {
                ErrorMessage = this.ErrorMessage;
                ErrorOutput = this.ErrorOutput;
                ConsoleOutput = this.ConsoleOutput;
            }
        }

        private void ButOK_Click(object sender, EventArgs e)
        {
            // The checkbox starts checked, so the report is sent unless the user unchecks it.
            if (this.cboxReportBug.Checked)
            {
                // The report holds one line per entry in the form key => ErrorMessage, joined with
                // newlines; ErrorOutput and ConsoleOutput are not included, and line order follows
                // the dictionary's enumeration rather than the list's sort.
                sendCrashReport.Invoke(string.Join(Environment.NewLine, logs.Select(x => x.Key + " => " + x.Value.ErrorMessage)));
            }
            Close();
        }

        private System.ComponentModel.IContainer components;
        internal System.Windows.Forms.ListView ListView1;
        internal System.Windows.Forms.ColumnHeader ColumnHeader1;
        internal System.Windows.Forms.ColumnHeader ColumnHeader2;
        internal System.Windows.Forms.Panel Panel1;
        internal System.Windows.Forms.CheckBox cboxReportBug;
        internal System.Windows.Forms.Panel Panel2;
        internal System.Windows.Forms.Button ButOK;
        protected override void Dispose(bool disposing)
        {
            // components is disposed only on an explicit Dispose, and only if it was created.
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sizes, positions, docking and captions come from the form's resources through
        /// ApplyResources, so mostly behaviour settings appear in code; layout is suspended while
        /// controls are added and resumed at the end.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormProcessLog));
            ListView1 = new System.Windows.Forms.ListView();
            ColumnHeader1 = new System.Windows.Forms.ColumnHeader();
            ColumnHeader2 = new System.Windows.Forms.ColumnHeader();
            Panel1 = new System.Windows.Forms.Panel();
            cboxReportBug = new System.Windows.Forms.CheckBox();
            Panel2 = new System.Windows.Forms.Panel();
            ButOK = new System.Windows.Forms.Button();
            Panel1.SuspendLayout();
            Panel2.SuspendLayout();
            SuspendLayout();
            ListView1.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] { ColumnHeader1, ColumnHeader2 });
            resources.ApplyResources(ListView1, "ListView1");
            ListView1.FullRowSelect = true;
            ListView1.HideSelection = false;
            ListView1.Name = "ListView1";
            ListView1.Sorting = System.Windows.Forms.SortOrder.Ascending;
            ListView1.UseCompatibleStateImageBehavior = false;
            ListView1.View = System.Windows.Forms.View.Details;
            resources.ApplyResources(ColumnHeader1, "ColumnHeader1");
            resources.ApplyResources(ColumnHeader2, "ColumnHeader2");
            Panel1.Controls.Add(cboxReportBug);
            Panel1.Controls.Add(Panel2);
            resources.ApplyResources(Panel1, "Panel1");
            Panel1.Name = "Panel1";
            cboxReportBug.Checked = true;
            cboxReportBug.CheckState = System.Windows.Forms.CheckState.Checked;
            resources.ApplyResources(cboxReportBug, "cboxReportBug");
            cboxReportBug.Name = "cboxReportBug";
            cboxReportBug.UseVisualStyleBackColor = true;
            Panel2.Controls.Add(ButOK);
            resources.ApplyResources(Panel2, "Panel2");
            Panel2.Name = "Panel2";
            resources.ApplyResources(ButOK, "ButOK");
            ButOK.Name = "ButOK";
            ButOK.Click += new System.EventHandler(ButOK_Click);
            resources.ApplyResources(this, "$this");
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            Controls.Add(Panel1);
            Controls.Add(ListView1);
            Name = "FormProcessLog";
            Panel1.ResumeLayout(false);
            Panel2.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}

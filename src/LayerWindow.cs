/*
 * Shows the main form's per-layer placement plan as an editable grid and writes each edit back to
 * that plan. One row is added per LayerPlan in m.Plan, in order, so a row's index is its plan
 * index. Changing a core, experts or expert-parts cell updates that LayerPlan, calls m.PlanEdited,
 * and then reload rewrites every row from the plan. The shared busy flag stops those rewrites from
 * firing the change handler again. The dirty-state handler commits combo picks at once, so each
 * choice is applied as soon as it is made.
 */
using System;using System.Collections.Generic;using System.Drawing;using System.Drawing.Drawing2D;using System.Web.Script.Serialization;using System.Windows.Forms;using System.Runtime.InteropServices;using System.Security.Cryptography;using System.Text;using Microsoft.Win32;using System.IO;using System.Linq;using System.ComponentModel;using System.Diagnostics;using System.Threading;using System.Net;using System.Drawing.Text;using System.Text.RegularExpressions;using System.Reflection;

class LayerWindow : Form
{
    public LayerWindow(MainForm m)
    {
        Text = "LabHerd - fine-tune each layer";
        ClientSize = new Size(820, 640);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Th.Bg;
        ForeColor = Th.Text;
        Font = new Font("Segoe UI", 9.5f);

        Label hint = new Label { Dock = DockStyle.Top, Height = 60, Padding = new Padding(12, 8, 12, 0),
            ForeColor = Th.Muted, Text = "Pick where each layer's core and experts go. Rule from llama.cpp: layer cores in RAM or on the drive work best as the FIRST layers. Helper rigs hold WHOLE layers: set the core to a helper and its experts and KV memory go with it (layers on helpers are kept in one block per device)." };
        DataGridView g = new DataGridView { Dock = DockStyle.Fill, BackgroundColor = Th.Card, BorderStyle = BorderStyle.None, RowHeadersVisible = false,
            AllowUserToAddRows = false, AllowUserToResizeRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, EnableHeadersVisualStyles = false, GridColor = Th.Border, SelectionMode = DataGridViewSelectionMode.FullRowSelect };
        g.DefaultCellStyle.BackColor = Th.Card; g.DefaultCellStyle.ForeColor = Th.Text;
        g.DefaultCellStyle.SelectionBackColor = Th.Mix(Th.Card, Th.Accent, .35); g.DefaultCellStyle.SelectionForeColor = Th.Text;
        g.ColumnHeadersDefaultCellStyle.BackColor = Th.Bg; g.ColumnHeadersDefaultCellStyle.ForeColor = Th.Text; g.ColumnHeadersHeight = 30;
        // Both location columns list these names, and any cell value missing from them raises
        // DataError, which the handler further down swallows.
        List<string> names = m.LocNames();
        g.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Layer", ReadOnly = true, FillWeight = 10 });
        g.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Core GB", ReadOnly = true, FillWeight = 12 });
        DataGridViewComboBoxColumn cb = new DataGridViewComboBoxColumn { HeaderText = "Core goes to", FillWeight = 26, FlatStyle = FlatStyle.Flat };
        foreach (string n in names) cb.Items.Add(n);
        g.Columns.Add(cb);
        g.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Experts GB", ReadOnly = true, FillWeight = 12 });
        DataGridViewComboBoxColumn cb2 = new DataGridViewComboBoxColumn { HeaderText = "Experts go to", FillWeight = 26, FlatStyle = FlatStyle.Flat };
        foreach (string n in names) cb2.Items.Add(n);
        g.Columns.Add(cb2);
        string[] splits = new string[] { "Tune setting", "move together", "down stays with core", "gate + up stay with core" };
        DataGridViewComboBoxColumn cb3 = new DataGridViewComboBoxColumn { HeaderText = "Expert parts", FillWeight = 22, FlatStyle = FlatStyle.Flat };
        foreach (string s in splits) cb3.Items.Add(s);
        g.Columns.Add(cb3);
        // Bytes per GB (2^30): a core of 1,073,741,824 bytes plus 536,870,912 bytes of KV shows as
        // 1.50.
        double gb = 1024.0 * 1024 * 1024;
        // Rows follow Plan order. A layer with no experts shows "-" for their size and its core's
        // location as theirs.
        foreach (LayerPlan p in m.Plan)
            g.Rows.Add(p.Layer.ToString(), ((p.Core + p.Kv) / gb).ToString("0.00"), m.LocName(p.CoreAt),
                p.Experts > 0 ? (p.Experts / gb).ToString("0.00") : "-", m.LocName(p.Experts > 0 ? p.ExpAt : p.CoreAt));
        // A layer without experts cannot have its experts moved. The parts split is locked only
        // when Experts and Kept are both zero.
        for (int i = 0; i < m.Plan.Count; i++) { if (m.Plan[i].Experts == 0) g.Rows[i].Cells[4].ReadOnly = true; if (m.Plan[i].Experts + m.Plan[i].Kept == 0) g.Rows[i].Cells[5].ReadOnly = true; }
        // Commits a combo pick at once, so CellValueChanged fires on selection and not only when
        // the cell loses focus.
        g.CurrentCellDirtyStateChanged += (s, e) => { if (g.IsCurrentCellDirty) g.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        // Set while reload writes cells, so the change handler ignores those writes instead of
        // treating them as user edits.
        bool busy = false;
        Action reload = () => { busy = true;
            // Bounded by both counts so a plan and grid of different lengths cannot index past
            // either.
            for (int i = 0; i < m.Plan.Count && i < g.Rows.Count; i++) { LayerPlan p = m.Plan[i];
                g.Rows[i].Cells[2].Value = m.LocName(p.CoreAt);
                g.Rows[i].Cells[4].Value = m.LocName(p.Experts > 0 ? p.ExpAt : p.CoreAt);
                g.Rows[i].Cells[3].Value = p.Experts > 0 ? (p.Experts / gb).ToString("0.00") : "-";
                g.Rows[i].Cells[1].Value = ((p.Core + p.Kv) / gb).ToString("0.00");
                // Split runs from -1 to 2 and maps to splits index Split+1, clamped to 0..3. Split
                // 1 shows "down stays with core", and a Split of 5 shows the last entry.
                if (p.Experts + p.Kept > 0) g.Rows[i].Cells[5].Value = splits[Math.Max(0, Math.Min(3, p.Split + 1))];
            } busy = false; };
        // Filled once at open too, so the Expert parts column shows each layer's split before any edit.
        reload();
        // A row index of -1 is the header row.
        g.CellValueChanged += (s, e) => { if (busy || e.RowIndex < 0) return;
            string v = Convert.ToString(g.Rows[e.RowIndex].Cells[e.ColumnIndex].Value);
            LayerPlan p = m.Plan[e.RowIndex];
            // The experts are pulled along with the core in three cases: the layer has none, the
            // core now sits on a helper, or they sit on a helper that is not on the core's rig.
            if (e.ColumnIndex == 2) { p.CoreAt = m.LocIndex(v); if (p.Experts == 0 || m.IsHelperLoc(p.CoreAt) || (m.IsHelperLoc(p.ExpAt) && !m.SameRig(p.CoreAt, p.ExpAt))) p.ExpAt = p.CoreAt; }
            // Taking one from the chosen index turns the text back into a Split value, so "Tune
            // setting" gives -1. ApplySplit then acts on the layer.
            if (e.ColumnIndex == 5) { p.Split = Array.IndexOf(splits, v) - 1; m.ApplySplit(p); }
            // An expert move is refused in two cases: onto a helper away from the core's rig, or
            // off the rig of a core that is already on a helper. A refused pick is not stored, and
            // the reload that follows puts the old location back in the cell.
            if (e.ColumnIndex == 4) { int at = m.LocIndex(v); if (m.IsHelperLoc(at) && at != p.CoreAt && !m.SameRig(at, p.CoreAt)) MessageBox.Show(this, "A layer's experts can go to a helper only with its core: put the CORE on that helper's GPU first, then its experts can stay there or go to that helper's RAM."); else if (m.IsHelperLoc(p.CoreAt) && at != p.CoreAt && !m.SameRig(at, p.CoreAt)) MessageBox.Show(this, "This layer's core is on a helper rig: its experts stay on that helper (its GPU or its RAM), or every word would cross the network for them."); else p.ExpAt = at; }
            // reload rewrites every row from the plan, so whatever PlanEdited changes shows up and
            // any rejected pick is undone.
            m.PlanEdited(); reload(); };
        // Keeps grid errors, such as a cell value missing from its combo list, from throwing.
        g.DataError += (s, e) => { e.ThrowException = false; };
        Button ok = new Button { Text = "Done", Dock = DockStyle.Bottom, Height = 40, FlatStyle = FlatStyle.Flat, BackColor = Th.Accent, ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 10f) };
        ok.FlatAppearance.BorderSize = 0; ok.Click += (s, e) => Close();
        // The Fill grid goes in first so the Top label and Bottom button dock first and the grid
        // takes the space left between them.
        Controls.Add(g); Controls.Add(hint); Controls.Add(ok);
        // The two fonts made here are the window's own, so they go with it.
        Disposed += (s, e) => { Font.Dispose(); ok.Font.Dispose(); };
    }
}

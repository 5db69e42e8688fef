using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The two databases of the stand-in, emptied of what the tests make.</summary>
static class Db
{
    public const string Main = "Data Source=127.0.0.1;Initial Catalog=syncmain;User ID=postgres;Password=postgres";
    public const string Remote = "Data Source=127.0.0.1;Initial Catalog=syncremote;User ID=postgres;Password=postgres";

    public static void Reset()
    {
        Sync.Library.Settings.ConnStringMain = Main;
        Sync.Library.Settings.ConnStringRemote = Remote;
        // RESTART IDENTITY sets the serial keys back to their start, so ids the tests expect begin
        // afresh in each test. CASCADE also drops whatever depends on items or parts.
        Exec("syncmain", "TRUNCATE syncinfo, syncserver, synctable, synccolumn RESTART IDENTITY; DROP TABLE IF EXISTS items, parts CASCADE");
        foreach (string db in new[] { "syncmain", "syncremote" })
            Exec(db, "DELETE FROM scope_info; DELETE FROM scope_config; DROP TABLE IF EXISTS items, remote_items, parts CASCADE;" +
                "DROP FUNCTION IF EXISTS items_selectchanges, items_insert, items_update, items_delete");
    }

    public static void Exec(string db, string sql)
    {
        using (var cn = new NpgsqlConnection("Host=127.0.0.1;Username=postgres;Database=" + db))
        {
            cn.Open();
            new NpgsqlCommand(sql, cn).ExecuteNonQuery();
        }
    }

    public static List<string> Rows(string db, string sql)
    {
        var rows = new List<string>();
        using (var cn = new NpgsqlConnection("Host=127.0.0.1;Username=postgres;Database=" + db))
        {
            cn.Open();
            using (NpgsqlDataReader r = new NpgsqlCommand(sql, cn).ExecuteReader())
                while (r.Read())
                    rows.Add(string.Join("|", Enumerable.Range(0, r.FieldCount).Select(i => r.IsDBNull(i) ? "" : r.GetValue(i).ToString())));
        }
        return rows;
    }

    /// <summary>A table (id key, name not null, note nullable and of no set length) with the given rows.</summary>
    public static void Items(string db, string table, string values)
    {
        // An empty values string creates the table without rows, since no INSERT is added.
        Exec(db, "CREATE TABLE " + table + " (id int PRIMARY KEY, name varchar(50) NOT NULL, note varchar)" +
            (values == "" ? "" : "; INSERT INTO " + table + " VALUES " + values));
    }

    /// <summary>The database's own procedures that CustomProvider calls for table items.</summary>
    public static void ItemsProcedures()
    {
        Exec("syncmain", @"
CREATE FUNCTION items_selectchanges(sync_min_timestamp bigint, sync_scope_local_id int, sync_scope_restore_count int)
  RETURNS SETOF items LANGUAGE sql AS $$ SELECT * FROM items $$;
CREATE FUNCTION items_insert(id int, name varchar, note varchar, OUT sync_row_count int) LANGUAGE plpgsql AS $$
BEGIN INSERT INTO items VALUES (items_insert.id, items_insert.name, items_insert.note); GET DIAGNOSTICS sync_row_count = ROW_COUNT; END $$;
CREATE FUNCTION items_update(id int, name varchar, note varchar, sync_force_write int, sync_min_timestamp bigint, OUT sync_row_count int)
  LANGUAGE plpgsql AS $$
BEGIN UPDATE items i SET name = items_update.name, note = items_update.note WHERE i.id = items_update.id;
GET DIAGNOSTICS sync_row_count = ROW_COUNT; END $$;
CREATE FUNCTION items_delete(id int, sync_force_write int, sync_min_timestamp bigint, OUT sync_row_count int) LANGUAGE plpgsql AS $$
BEGIN DELETE FROM items i WHERE i.id = items_delete.id; GET DIAGNOSTICS sync_row_count = ROW_COUNT; END $$;");
    }
}

/// <summary>Drives a form as a user does: buttons, grid cells and the dialogs they open.</summary>
static class Ui
{
    public static T Open<T>(T form) where T : Form
    {
        // Show rather than ShowDialog returns at once, so the test keeps control, and DoEvents
        // lets the form's Load and first paint run.
        form.Show();
        Application.DoEvents();
        return form;
    }

    /// <summary>
    /// The grid is taken as the first child of the named control, so that control must hold the
    /// grid first.
    /// </summary>
    public static DataGridView Grid(Form form, string name) => (DataGridView)form.Controls[name].Controls[0];

    public static void Click(Form form, string button) => ((Button)form.Controls[button]).PerformClick();

    /// <summary>Clicks a button and answers the modal form it opens; returns whether one opened.</summary>
    public static bool ClickAnswering(Form form, string button, Action<Form> answer)
    {
        // PerformClick blocks while the handler's ShowDialog runs the dialog's own message loop.
        // That loop still fires this WinForms timer, whose tick finds the modal form and answers
        // it. The answer must close the dialog, or Click never returns.
        bool opened = false;
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (s, e) =>
        {
            Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
            if (dialog == null) return;
            timer.Stop();
            opened = true;
            answer(dialog);
        };
        timer.Start();
        Click(form, button);
        // When no dialog opened, the timer is still running after the click and is stopped here.
        timer.Stop();
        return opened;
    }

    public static void Fill(Form dialog, string field, string text) => dialog.Controls["txt" + field].Text = text;

    public static int Row(DataGridView grid, string name) =>
        Enumerable.Range(0, grid.RowCount).First(r => (string)grid.Rows[r].Cells["colName"].Value == name);

    public static void Select(DataGridView grid, int row)
    {
        grid.CurrentCell = grid.Rows[row].Cells[0];
        Application.DoEvents();
    }

    /// <summary>Clicks a tick box with the X mouse (xdotool) where it does not show the value yet.</summary>
    public static void Tick(DataGridView grid, int row, string column, bool value)
    {
        // The cast assumes the cell holds a bool and not null.
        if ((bool)grid.Rows[row].Cells[column].Value == value) return;
        // Scrolling brings the row into view, because the display rectangle of a row that is not
        // shown is empty and would send the click to the wrong point.
        grid.FirstDisplayedScrollingRowIndex = row;
        Pump();
        Rectangle cell = grid.GetCellDisplayRectangle(grid.Columns[column].Index, row, false);
        Point point = grid.PointToScreen(new Point(cell.X + cell.Width / 2, cell.Y + cell.Height / 2));
        Process.Start("xdotool", "mousemove " + point.X + " " + point.Y + " click 1").WaitForExit();
        Pump();
    }

    /// <summary>Runs the form's events until the condition holds, for ten seconds at most.</summary>
    public static void Pump(Func<bool> until = null)
    {
        // Without a condition this runs 10 rounds of about 30 ms. With one it runs at most 330
        // rounds, about 9.9 s plus event time, and returns without failing if the condition never
        // holds.
        for (int i = 0; i < (until == null ? 10 : 330); i++)
        {
            Application.DoEvents();
            Thread.Sleep(30);
            if (until != null && until()) return;
        }
    }

    public static void Type(DataGridView grid, int row, string column, string text)
    {
        grid.CurrentCell = grid.Rows[row].Cells[column];
        // BeginEdit(true) selects the cell's text, and EndEdit commits the new text to the cell as
        // a user's edit would.
        grid.BeginEdit(true);
        grid.EditingControl.Text = text;
        grid.EndEdit();
        Application.DoEvents();
    }

    public static bool Ticked(DataGridView grid, string name) => (bool)grid.Rows[Row(grid, name)].Cells["colSelected"].Value;
}

using System;
using System.Collections.Generic;
using System.Text;

namespace JalsaNex
{
    /// <summary>
    /// Text report shown after a scan — one screen of honest state.
    ///
    /// It renders from the rows it is given, so it matches what is on screen.
    /// It describes mechanisms and their state on this PC; it never claims data was
    /// or was not sent, so it is not evidence of anything.
    /// </summary>
    internal static class StateReport
    {
        /// <summary>One manageable source, as the manager already shows it.</summary>
        public sealed class Row
        {
            public string Name;
            public string Category;
            public string State;      // active | off | unknown | absent
            public bool Optional;     // not recommended by default
            public bool ByUs;         // disabled by this program
        }

        /// <summary>
        /// "Privacy minimisation" score: of the non-optional sources that are
        /// present, what share is switched off.
        /// </summary>
        public static int Score(IEnumerable<Row> rows)
        {
            int present = 0, off = 0;
            foreach (var r in rows)
            {
                if (r == null || r.Optional || r.State == "absent") continue;
                present++;
                if (r.State == "off") off++;
            }
            // Rows that are optional or absent are left out, and "unknown" counts as present but
            // not off. For example, 3 off of 4 gives 75, and no present rows gives 100. Math.Round
            // rounds a half to even, so 1 off of 8 (12.5) gives 12.
            return present == 0 ? 100 : (int)Math.Round(100.0 * off / present);
        }

        public static string Build(DateTime now, string appVersion, string windows,
                                   IEnumerable<Row> rows, int contained, Func<string, string> t)
        {
            // A null translator passes text through unchanged.
            if (t == null) t = s => s;
            var all = new List<Row>();
            if (rows != null) foreach (var r in rows) if (r != null) all.Add(r);
            // Sorting before the FindAll calls keeps every section in category-then-name order. A
            // null name or category sorts as empty.
            all.Sort(delegate(Row a, Row b)
            {
                int c = string.Compare(a.Category ?? "", b.Category ?? "", StringComparison.CurrentCultureIgnoreCase);
                return c != 0 ? c : string.Compare(a.Name ?? "", b.Name ?? "", StringComparison.CurrentCultureIgnoreCase);
            });

            // Something the user had switched off and that is now back on goes
            // first, under its own title.
            var returned = all.FindAll(Returned);
            // Returned rows are also "active", so they are kept out of this list to avoid showing
            // them twice. The header count adds them back.
            var active = all.FindAll(delegate(Row r) { return r.State == "active" && !Returned(r); });
            var off = all.FindAll(delegate(Row r) { return r.State == "off"; });
            int absent = all.FindAll(delegate(Row r) { return r.State == "absent"; }).Count;

            var sb = new StringBuilder();
            sb.AppendLine("NORRORIO Privacy — " + t("отчёт о состоянии"));
            sb.AppendLine(t("Дата: ") + now.ToString("dd.MM.yyyy HH:mm"));
            sb.AppendLine(t("Версия программы: ") + (appVersion ?? "—"));
            if (!string.IsNullOrEmpty(windows)) sb.AppendLine("Windows: " + windows);
            sb.AppendLine(t("Индекс приватности: ") + Score(all) + " / 100");
            // Rows in the "unknown" state appear in no section and in none of these counts. They
            // still lower the score.
            sb.AppendLine(t("Активно: ") + (active.Count + returned.Count)
                + t(" · отключено: ") + off.Count
                + t(" · вернулось: ") + returned.Count
                + t(" · нет на этом ПК: ") + absent
                + t(" · в контейнере: ") + contained);
            sb.AppendLine();

            // With marks off, this section gets no optional or "disabled by" remarks, since every
            // row in it is active.
            Section(sb, t("ВЕРНУЛОСЬ ПОСЛЕ ОТКЛЮЧЕНИЯ"), returned, t, false,
                t("Ничего: всё, что вы отключали, по-прежнему отключено."));
            // Active first, off second: the open one is what the user came to check.
            Section(sb, t("АКТИВНО"), active, t, true, t("Активных источников нет."));
            Section(sb, t("ОТКЛЮЧЕНО"), off, t, true, t("Отключённых источников нет."));

            sb.AppendLine(t("Отчёт описывает механизмы сбора и их состояние на этом ПК. "
                + "Он не доказывает, что данные передавались, и не содержит сведений о пользователе."));
            return sb.ToString();
        }

        private static void Section(StringBuilder sb, string title, List<Row> rows, Func<string, string> t,
                                    bool marks, string empty)
        {
            sb.AppendLine(title + " (" + rows.Count + ")");
            if (rows.Count == 0) { sb.AppendLine("  " + empty); }
            foreach (var r in rows)
            {
                string line = "  • " + t(r.Name ?? "");
                if (!string.IsNullOrEmpty(r.Category)) line += " [" + t(r.Category) + "]";
                if (marks && r.Optional) line += t(" — на ваше усмотрение");
                if (marks && r.State == "off")
                    line += r.ByUs ? t(" — отключено этой программой") : t(" — было отключено до программы");
                sb.AppendLine(line);
            }
            sb.AppendLine();
        }
        public static bool Returned(Row r)
        {
            // The program had switched this row off, and it is active again.
            return r != null && r.ByUs && r.State == "active";
        }
    }
}

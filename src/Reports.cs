/*
 * Builds HTML reports from a PlanDocument. They cover room explications grouped by floor and
 * apartment, a technical passport, a coordinate catalogue for plot boundaries, lists of networks
 * and wells, shape areas and attributes, and user-editable templates filled from {{...}} tokens.
 * Room reports start from Rooms, which walks every shape and keeps RoomShape objects with Counts
 * set; Sum folds those rooms into a Totals. Floors, apartments and room numbers are ordered
 * through NumKey. Fragment builders return bare HTML that Page wraps with the shared stylesheet,
 * and ApplyTemplate splices the same fragments into template text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Globalization;
using System.Net;

namespace Inventory
{
    // =========================================================================
    //  ОТЧЁТЫ (HTML). 
    // =========================================================================
    public static class Reports
    {
        /// <summary>
        /// Fixed ru-RU culture for coefficients, coordinates, lengths and diameters, so decimals
        /// use a comma whatever the machine culture is: 12.5 with "0.00" prints "12,50".
        /// </summary>
        static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");
        /// <summary>
        /// Stylesheet embedded in every Page. The builders rely on its short classes: c centres, r
        /// right-aligns, b bolds, tot bolds a totals row, nob removes borders, and plan limits the
        /// plan image to the page width.
        /// </summary>
        const string Css = @"<style>
body{font-family:'Times New Roman',serif;font-size:11pt;margin:18px;color:#000}
h1{font-size:14pt;text-align:center;margin:6px 0 10px}
h2{font-size:12pt;margin:16px 0 6px}
table{border-collapse:collapse;width:100%;margin-bottom:10px}
td,th{border:1px solid #000;padding:2px 4px;font-size:10pt;vertical-align:middle}
th{font-weight:normal;text-align:center;font-size:9pt}
.c{text-align:center}.r{text-align:right}.b{font-weight:bold}
.tot td{font-weight:bold}
.nob td{border:none}
.small{font-size:8pt;color:#333}
.sign{margin-top:30px}
img.plan{max-width:100%;border:1px solid #888}
</style>";

        /// <summary>
        /// Only the title is HTML-encoded here. The body is inserted verbatim, so each caller must
        /// encode its own user text through H. The X-UA-Compatible meta asks Internet
        /// Explorer-based renderers for their newest mode.
        /// </summary>
        public static string Page(string title, string body) =>
            "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><meta http-equiv=\"X-UA-Compatible\" content=\"IE=edge\"><title>"
            + H(title) + "</title>" + Css + "</head><body>" + body + "</body></html>";

        // --- экспликация -----------
        static List<RoomShape> Rooms(PlanDocument d) =>
            d.AllShapesDeep().OfType<RoomShape>().Where(r => r.Counts).ToList();

        /// <summary>
        /// Area sums filled by Sum. Living and Aux together always equal Total, because every
        /// non-summer room lands in exactly one of them.
        /// </summary>
        public class Totals
        {
            /// <summary>
            /// All is Total plus Summer. Summer holds reduced areas, not raw areas. Unauth counts
            /// only non-summer rooms.
            /// </summary>
            public float All, Total, Living, Aux, Summer, Unauth;
        }
        /// <summary>
        /// Folds rooms into one Totals. Example: a 10 m² main room, a 5 m² auxiliary room and a
        /// balcony whose ReducedArea is 1.2 give All 16.2, Total 15, Living 10, Aux 5 and Summer
        /// 1.2.
        /// </summary>
        static Totals Sum(IEnumerable<RoomShape> rs)
        {
            var t = new Totals();
            foreach (RoomShape r in rs)
            {
                // Summer rooms contribute only their reduced area, and only to Summer and All.
                // They never reach Total, Living, Aux or Unauth.
                if (r.IsSummer) { t.Summer += r.ReducedArea; t.All += r.ReducedArea; }
                else
                {
                    t.All += r.Area; t.Total += r.Area;
                    // Any MainAux value other than Основная is counted as auxiliary.
                    if (r.MainAux == MainAux.Основная) t.Living += r.Area; else t.Aux += r.Area;
                    if (r.Unauthorized) t.Unauth += r.Area;
                }
            }
            return t;
        }

        // =========================================================================
        //  КЛЮЧ НУМЕРАЦИИ (2 < 11 < 101 < 1А)
        // =========================================================================
        public static string NumKey(string s)
        {
            int n;
            // Whole numbers are zero-padded to eight digits behind a "0" prefix so that text
            // comparison follows numeric order. For example, "2", "11" and "101" become "000000002",
            // "000000011" and "000000101". Any text that is not a whole number keeps its value behind
            // a "1" prefix, so it sorts after every padded number under ordinal and culture-sensitive
            // comparison alike. Null is treated as an empty string.
            if (int.TryParse((s ?? "").Trim(), out n)) return "0" + n.ToString("D8");
            return "1" + (s ?? "");
        }

        /// <summary>
        /// Null becomes an empty string before encoding, so the builders can pass optional document
        /// fields straight in.
        /// </summary>
        static string H(string s) => WebUtility.HtmlEncode(s ?? "");
        /// <summary>
        /// Leaves a cell blank for zero. It is used for optional columns, where a printed zero
        /// would be noise.
        /// </summary>
        static string A(float v) => v == 0 ? "" : Fmt.Area(v);
        /// <summary>
        /// Always prints the area, zero included, for mandatory columns.
        /// </summary>
        static string A0(float v) => Fmt.Area(v);

        /// <summary>
        /// Emits a 13-cell totals row aligned with the explication header. The label goes in column
        /// 5. All, Total, Living, Aux and Summer fill columns 6 to 10, Unauth fills column 12, and
        /// the height and note columns stay empty.
        /// </summary>
        static string TotRow(string label, Totals t)
        {
            return "<tr class=\"tot\"><td></td><td></td><td></td><td></td><td class=\"c\">" + H(label) + "</td>"
                 + "<td class=\"r\">" + A0(t.All) + "</td><td class=\"r\">" + A0(t.Total) + "</td><td class=\"r\">" + A(t.Living) + "</td>"
                 + "<td class=\"r\">" + A(t.Aux) + "</td><td class=\"r\">" + A(t.Summer) + "</td><td></td>"
                 + "<td class=\"r\">" + A(t.Unauth) + "</td><td></td></tr>";
        }

        /// <summary>
        /// Produces the 13-column explication. It emits address rows, a three-row grouped header
        /// and a row numbering the columns 1 to 13. Then come rooms grouped by floor and then
        /// apartment, each apartment and floor followed by a subtotal, and a building total at the
        /// end. The residential flag only changes header wording.
        /// </summary>
        public static string ExplicationTable(PlanDocument d, bool residential = true)
        {
            var sb = new StringBuilder();
            sb.Append("<table>");
            sb.Append("<tr><td colspan=\"13\">Расположенного в городе " + H(d.City) + "</td></tr>");
            sb.Append("<tr><td colspan=\"6\">Улица (пер.) " + H(d.Street) + "</td>"
                + "<td colspan=\"7\">Дом № " + H(d.House) + (string.IsNullOrEmpty(d.Building) ? "" : ", корп. " + H(d.Building)) + "</td></tr>");
            sb.Append("<tr><th rowspan=\"3\">Литера по плану</th><th rowspan=\"3\">Этаж</th><th rowspan=\"3\">Номер помещения на плане</th>"
                + "<th rowspan=\"3\">Номер комнаты на плане</th><th rowspan=\"3\">Назначение комнаты (жилая комната, кухня и т.д.)</th>"
                + "<th rowspan=\"3\">Площадь всех частей здания (комнат и помещений вспомогательного использования), кв.м</th>"
                + "<th colspan=\"4\">В том числе площадь (кв.м)</th>"
                + "<th rowspan=\"3\">Высота, м</th>"
                + "<th rowspan=\"3\">Самовольно переустроенная или перепланированная площадь, кв.м</th>"
                + "<th rowspan=\"3\">Примечание</th></tr>");
            sb.Append("<tr><th rowspan=\"2\">общая площадь " + (residential ? "жилого " : "") + "помещения</th><th colspan=\"2\">из нее</th>"
                + "<th rowspan=\"2\">площадь помещений вспомогательного использования (лоджий, балконов, веранд, террас), кв.м</th></tr>");
            sb.Append("<tr><th>" + (residential ? "жилая" : "основная") + "</th><th>подсобная</th></tr>");
            sb.Append("<tr>");
            // Numbered column row. TotRow and the room rows below must keep exactly 13 cells to
            // stay aligned with it.
            for (int i = 1; i <= 13; i++) sb.Append("<th>" + i + "</th>");
            sb.Append("</tr>");

            var rooms = Rooms(d);
            var grand = new List<RoomShape>();
            // A null floor is grouped as an empty string. Through NumKey, non-numeric floors,
            // including the empty one, sort after all numbered floors: "2" before "10" before "".
            foreach (string fl in rooms.Select(r => r.Floor ?? "").Distinct().OrderBy(NumKey))
            {
                var onFloor = rooms.Where(r => (r.Floor ?? "") == fl).ToList();
                // True only for the first room of each floor, so litera and floor are printed once
                // per floor block. firstInApt below does the same for the apartment number.
                bool first = true;
                foreach (string apt in onFloor.Select(r => r.Apartment ?? "").Distinct().OrderBy(NumKey))
                {
                    var ap = onFloor.Where(r => (r.Apartment ?? "") == apt)
                                    .OrderBy(r => r.IsSummer).ThenBy(r => NumKey(r.Number)).ToList();
                    bool firstInApt = true;
                    foreach (RoomShape r in ap)
                    {
                        sb.Append("<tr>");
                        // A room with no litera of its own falls back to the document litera.
                        sb.Append("<td class=\"c\">" + H(first ? (string.IsNullOrEmpty(r.Litera) ? d.Litera : r.Litera) : "") + "</td>");
                        sb.Append("<td class=\"c\">" + H(first ? fl : "") + "</td>");
                        sb.Append("<td class=\"c\">" + H(firstInApt ? apt : "") + "</td>");
                        sb.Append("<td class=\"c\">" + H(r.Number) + "</td>");
                        sb.Append("<td class=\"c\">" + H(r.Purpose) + "</td>");
                        if (r.IsSummer)
                        {
                            // A summer room shows its reduced area both in the all-parts column
                            // and in column 10. The three columns for total, main and auxiliary
                            // area stay empty, matching how Sum treats it.
                            sb.Append("<td class=\"r\">" + A0(r.ReducedArea) + "</td><td></td><td></td><td></td><td class=\"r\">" + A0(r.ReducedArea) + "</td>");
                        }
                        else
                        {
                            // A regular room repeats its area in the all-parts and total columns,
                            // then in the main or auxiliary column. Only Основная and
                            // Вспомогательная fill one of those two.
                            sb.Append("<td class=\"r\">" + A0(r.Area) + "</td>");
                            sb.Append("<td class=\"r\">" + A0(r.Area) + "</td>");
                            sb.Append("<td class=\"r\">" + (r.MainAux == MainAux.Основная ? A0(r.Area) : "") + "</td>");
                            sb.Append("<td class=\"r\">" + (r.MainAux == MainAux.Вспомогательная ? A0(r.Area) : "") + "</td>");
                            sb.Append("<td></td>");
                        }
                        // A height of zero or less leaves the cell blank.
                        sb.Append("<td class=\"r\">" + (r.Height > 0 ? Fmt.M(r.Height) : "") + "</td>");
                        sb.Append("<td class=\"r\">" + (r.Unauthorized ? A0(r.Area) : "") + "</td>");
                        // For summer rooms the note gains the coefficient and the unreduced area,
                        // joined to any existing note with "; ". A coefficient of 0.5 prints as
                        // "коэф. 0,5" followed by the raw area in parentheses.
                        sb.Append("<td>" + H(r.Note) + (r.IsSummer ? (string.IsNullOrEmpty(r.Note)?"":"; ") + "коэф. "+r.Coefficient.ToString("0.0",Ru)+" ("+A0(r.Area)+")" : "") + "</td>");
                        sb.Append("</tr>");
                        first = false; firstInApt = false;
                    }
                    // Rooms without an apartment get no apartment subtotal, but they still count
                    // in the floor and building totals.
                    if (!string.IsNullOrEmpty(apt))
                        sb.Append(TotRow("Итого по кв." + apt, Sum(ap)));
                    // grand gathers each apartment's rooms. Every counted room belongs to exactly
                    // one floor and one apartment value, so the building total equals Sum over all
                    // counted rooms.
                    grand.AddRange(ap);
                }
                sb.Append(TotRow("Итого по этажу " + fl, Sum(onFloor)));
            }
            sb.Append(TotRow("Итого по зданию", Sum(grand)));
            sb.Append("</table>");
            return sb.ToString();
        }

        /// <summary>
        /// Full residential explication page: heading, the table with residential wording, and
        /// signatures.
        /// </summary>
        public static string Explication(PlanDocument d)
        {
            return Page("Экспликация", "<h1>ЭКСПЛИКАЦИЯ К ПОЭТАЖНОМУ ПЛАНУ ЖИЛОГО ДОМА</h1>"
                + ExplicationTable(d) + Signatures(d));
        }

        // Экспликация для нежилых зданий
        public static string ExplicationNonResidential(PlanDocument d)
        {
            // Simpler 9-column explication for non-residential buildings with no apartment
            // grouping. Each row prints the raw Area of every room, summer rooms included. The
            // floor and overall totals use Sum, so they cover only non-summer rooms.
            var sb = new StringBuilder("<h1>ЭКСПЛИКАЦИЯ К ПОЭТАЖНОМУ ПЛАНУ</h1>");
            sb.Append("<p>Адрес: " + H(d.FullAddress()) + "; литера " + H(d.Litera) + "</p>");
            sb.Append("<table><tr><th>Этаж</th><th>Номер помещения</th><th>Номер комнаты</th><th>Наименование</th>"
                + "<th>Общая площадь, кв.м</th><th>Основная</th><th>Вспомогательная</th><th>Высота, м</th><th>Примечание</th></tr>");
            var rooms = Rooms(d);
            foreach (string fl in rooms.Select(r => r.Floor ?? "").Distinct().OrderBy(NumKey))
            {
                // Rooms on a floor are ordered by premises (Apartment) and then by room number.
                // NumKey accepts null, so rooms without a premises number still sort.
                var fr = rooms.Where(r => (r.Floor ?? "") == fl).OrderBy(r => NumKey(r.Apartment)).ThenBy(r => NumKey(r.Number)).ToList();
                foreach (RoomShape r in fr)
                    sb.Append("<tr><td class=\"c\">" + H(fl) + "</td><td class=\"c\">" + H(r.Apartment) + "</td><td class=\"c\">" + H(r.Number) + "</td><td>" + H(r.Purpose) + "</td>"
                        + "<td class=\"r\">" + A0(r.Area) + "</td><td class=\"r\">" + (r.MainAux == MainAux.Основная ? A0(r.Area) : "") + "</td>"
                        + "<td class=\"r\">" + (r.MainAux == MainAux.Вспомогательная ? A0(r.Area) : "") + "</td><td class=\"r\">" + Fmt.M(r.Height) + "</td><td>" + H(r.Note) + "</td></tr>");
                var st = Sum(fr);
                sb.Append("<tr class=\"tot\"><td colspan=\"4\">Итого по этажу " + H(fl) + "</td><td class=\"r\">" + A0(st.Total) + "</td><td class=\"r\">" + A0(st.Living) + "</td><td class=\"r\">" + A0(st.Aux) + "</td><td></td><td></td></tr>");
            }
            var t = Sum(rooms);
            sb.Append("<tr class=\"tot\"><td colspan=\"4\">Итого</td><td class=\"r\">" + A0(t.Total) + "</td><td class=\"r\">" + A0(t.Living) + "</td><td class=\"r\">" + A0(t.Aux) + "</td><td></td><td></td></tr></table>");
            sb.Append(Signatures(d));
            return Page("Экспликация (нежилые)", sb.ToString());
        }

        /// <summary>
        /// Borderless signature block shared by most pages: executor with a blank line for the
        /// signature, survey date, organisation and seal mark.
        /// </summary>
        static string Signatures(PlanDocument d)
        {
            return "<table class=\"nob sign\"><tr><td>Исполнитель: ____________ " + H(d.Executor) + "</td>"
                + "<td class=\"r\">Дата: " + H(d.SurveyDate) + "</td></tr>"
                + "<tr><td>" + H(d.Organization) + "</td><td class=\"r\">М.П.</td></tr></table>";
        }

        // --- число квартир по комнатности ---
        static Dictionary<int, int> RoomCounts(PlanDocument d, out int apartments)
        {
            // Counts apartments by number of rooms. The dictionary maps a room count to how many
            // apartments have it, and the out parameter gives the number of distinct apartments.
            // Rooms without an apartment are ignored.
            var dict = new Dictionary<int, int>();
            var rooms = Rooms(d).Where(r => !string.IsNullOrEmpty(r.Apartment)).ToList();
            // The key joins floor and apartment, so apartment "5" on floor 1 and apartment "5" on
            // floor 2 count as two apartments. The "|" only separates the two parts.
            var apts = rooms.GroupBy(r => (r.Floor ?? "") + "|" + r.Apartment).ToList();
            apartments = apts.Count;
            foreach (var g in apts)
            {
                // A room counts only if it is non-summer, main, of living kind Жилая, and its
                // purpose does not contain "кухн" in any letter case. This keeps a kitchen flagged
                // as living out of the count.
                int n = g.Count(r => !r.IsSummer && r.MainAux == MainAux.Основная
                    && r.Living == LivingKind.Жилая && (r.Purpose ?? "").IndexOf("кухн", StringComparison.OrdinalIgnoreCase) < 0);
                // An apartment with no qualifying room is still counted as one-room, so each
                // apartment lands in some bucket.
                n = Math.Max(1, n);
                // TryGetValue leaves cur at 0 for a new key, so the first apartment with a given
                // room count stores 1.
                int cur; dict.TryGetValue(n, out cur);
                dict[n] = cur + 1;
            }
            return dict;
        }

        // --- технический паспорт ---
        public static string TechPassport(PlanDocument d, string planImage)
        {
            // Assembles the technical passport: header and address block, general data, area
            // summary from Sum, an apartment breakdown when any apartments exist, an optional plan
            // image, then the full explication and signatures.
            var t = Sum(Rooms(d));
            int apts; var counts = RoomCounts(d, out apts);
            var sb = new StringBuilder();
            sb.Append("<p class=\"c small\">" + H(d.Organization) + "</p>");
            sb.Append("<h1>ТЕХНИЧЕСКИЙ ПАСПОРТ</h1>");
            // The object name is lower-cased with the current culture to fit the "на ..." phrase.
            sb.Append("<p class=\"c b\">на " + H((d.ObjectName ?? "").ToLower()) + "</p>");
            sb.Append("<table class=\"nob\"><tr><td style=\"width:40%\">Адрес (местоположение):</td><td class=\"b\">" + H(d.FullAddress()) + "</td></tr>"
                + "<tr><td>Литера:</td><td>" + H(d.Litera) + "</td></tr>"
                + "<tr><td>Инвентарный номер:</td><td>" + H(d.InventoryNumber) + "</td></tr>"
                + "<tr><td>Кадастровый номер:</td><td>" + H(d.CadastralNumber) + "</td></tr>"
                + "<tr><td>Дата обследования:</td><td>" + H(d.SurveyDate) + "</td></tr></table>");

            sb.Append("<h2>1. Общие сведения</h2>");
            sb.Append("<table><tr><td style=\"width:50%\">Назначение</td><td>" + H(d.Purpose) + "</td></tr>"
                + "<tr><td>Год постройки</td><td>" + H(d.BuildYear) + "</td></tr>"
                + "<tr><td>Этажность</td><td>" + H(d.Floors) + "</td></tr>"
                + "<tr><td>Материал стен</td><td>" + H(d.WallsMaterial) + "</td></tr></table>");

            sb.Append("<h2>2. Сведения о площадях</h2>");
            sb.Append("<table><tr><td style=\"width:50%\">Площадь всех частей здания, кв.м</td><td class=\"r\">" + A0(t.All) + "</td></tr>"
                + "<tr><td>Общая площадь, кв.м</td><td class=\"r\">" + A0(t.Total) + "</td></tr>"
                + "<tr><td>в т.ч. жилая (основная), кв.м</td><td class=\"r\">" + A0(t.Living) + "</td></tr>"
                + "<tr><td>подсобная (вспомогательная), кв.м</td><td class=\"r\">" + A0(t.Aux) + "</td></tr>"
                + "<tr><td>Площадь лоджий, балконов, террас (с коэф.), кв.м</td><td class=\"r\">" + A0(t.Summer) + "</td></tr>"
                + "<tr><td>Самовольно переустроенная площадь, кв.м</td><td class=\"r\">" + A(t.Unauth) + "</td></tr></table>");

            // Section 3 appears only when at least one room has an apartment. Otherwise the plan
            // section takes number 3 in its place.
            if (apts > 0)
            {
                sb.Append("<h2>3. Квартиры</h2><table><tr><th>Всего квартир</th>");
                // Header and value cells both iterate the keys in ascending order, so each count
                // sits under its own "N-комнатных" column.
                foreach (int k in counts.Keys.OrderBy(x => x)) sb.Append("<th>" + k + "-комнатных</th>");
                sb.Append("</tr><tr><td class=\"c\">" + apts + "</td>");
                foreach (int k in counts.Keys.OrderBy(x => x)) sb.Append("<td class=\"c\">" + counts[k] + "</td>");
                sb.Append("</tr></table>");
            }
            // planImage is used as the img src and HTML-encoded. An empty or null value omits the
            // plan section entirely.
            if (!string.IsNullOrEmpty(planImage))
                sb.Append("<h2>" + (apts > 0 ? "4" : "3") + ". Поэтажный план</h2>"
                    + "<p class=\"c\"><img class=\"plan\" src=\"" + H(planImage) + "\"></p>");

            sb.Append("<h2>Экспликация к поэтажному плану</h2>" + ExplicationTable(d));
            sb.Append(Signatures(d));
            return Page("Технический паспорт", sb.ToString());
        }

        // --- ведомость координат ---
        public static string CoordsTable(PlanDocument d)
        {
            // Builds one coordinate table per PlotShape. Each vertex row gives geodetic X and Y,
            // the length and directional angle of the side leaving that vertex, and the next
            // vertex's name.
            var sb = new StringBuilder();
            // Scale from drawing units to metres, applied to both coordinates and side deltas.
            float k = Fmt.K;
            foreach (PlotShape p in d.AllShapesDeep().OfType<PlotShape>())
            {
                sb.Append("<h2>Участок " + H(p.Name) + (string.IsNullOrEmpty(p.CadNumber) ? "" : ", КН " + H(p.CadNumber)) + "</h2>");
                sb.Append("<table><tr><th>Обозначение точки</th><th>X, м</th><th>Y, м</th><th>Мера линии, м</th><th>Дирекционный угол</th><th>До точки</th></tr>");
                int n = p.Points.Count;
                for (int i = 0; i < n; i++)
                {
                    // The modulo closes the ring: with 4 points, vertex 3 pairs with vertex 0, so
                    // the last row describes the closing side.
                    PointF a = p.Points[i], b = p.Points[(i + 1) % n];
                    // Geodetic X points north, which is up on the page. Drawing Y grows downward,
                    // so it is flipped against PageHeight. Geodetic Y is east and comes from the
                    // drawing X. Both are offset by the document origin.
                    double X = d.OriginX + (d.PageHeight - a.Y) * k;
                    double Y = d.OriginY + a.X * k;
                    // Side deltas in the same north/east frame. dx is the northward change and dy
                    // the eastward change.
                    double dx = -(b.Y - a.Y) * k, dy = (b.X - a.X) * k;
                    double dist = Math.Sqrt(dx * dx + dy * dy);
                    // Atan2(east, north) measures the angle clockwise from north, the
                    // directional-angle convention. A side going right on the page gives dx 0 and
                    // dy positive, so 90°. A side going up gives 0°. Negative results are shifted
                    // into 0–360.
                    double ang = Math.Atan2(dy, dx) * 180.0 / Math.PI;
                    if (ang < 0) ang += 360;
                    int deg = (int)ang;
                    // The fractional degree becomes minutes with one decimal: 123.755° prints as
                    // 123° 45,3′.
                    double min = (ang - deg) * 60;
                    sb.Append("<tr><td class=\"c\">" + H(p.PointName(i)) + "</td><td class=\"r\">" + X.ToString("0.00", Ru) + "</td>"
                        + "<td class=\"r\">" + Y.ToString("0.00", Ru) + "</td><td class=\"r\">" + dist.ToString("0.00", Ru) + "</td>"
                        + "<td class=\"c\">" + deg + "° " + min.ToString("00.0", Ru) + "′</td><td class=\"c\">" + H(p.PointName((i + 1) % n)) + "</td></tr>");
                }
                sb.Append("</table><p>Площадь участка: <b>" + p.AreaText + " м²</b>; периметр: " + Fmt.M(p.Perimeter()) + " м. Категория земель: " + H(p.Category_) + ". ВРИ: " + H(p.Use) + ".</p>");
            }
            // Nothing was appended only when the document has no plots, so a plain message
            // replaces the tables.
            if (sb.Length == 0) sb.Append("<p>На чертеже нет земельных участков.</p>");
            return sb.ToString();
        }

        /// <summary>
        /// Coordinate catalogue page: title, address, the per-plot tables and signatures.
        /// </summary>
        public static string Coords(PlanDocument d)
        {
            return Page("Ведомость координат", "<h1>КАТАЛОГ КООРДИНАТ ПОВОРОТНЫХ ТОЧЕК</h1><p>Адрес: " + H(d.FullAddress()) + "</p>" + CoordsTable(d) + Signatures(d));
        }

        public static string WellsTable(PlanDocument d)
        {
            // Wells are ordered by network type and then by number through NumKey.
            var wells = d.AllShapesDeep().OfType<WellShape>().OrderBy(w => w.Network).ThenBy(w => NumKey(w.Number)).ToList();
            // With no wells a message paragraph is returned instead of a table. This matters
            // because the result is also spliced into other pages.
            if (wells.Count == 0) return "<p>На чертеже нет колодцев.</p>";
            // Extra columns are the union of attribute names across all wells, in first-seen
            // order. A well lacking an attribute gets whatever GetAttr returns for that name.
            var cols = wells.SelectMany(w => w.Attributes.Select(a => a.Name)).Distinct().ToList();
            var sb = new StringBuilder("<table><tr><th>Колодец</th><th>Сеть</th><th>Глубина, м</th><th>Диаметр, мм</th><th>Отметка люка, м</th><th>Материал</th>");
            foreach (string c in cols) sb.Append("<th>" + H(c) + "</th>");
            sb.Append("</tr>");
            foreach (WellShape w in wells)
            {
                // Enum names have underscores turned into spaces to read as plain words.
                sb.Append("<tr><td class=\"c\">" + H(w.FullName) + "</td><td>" + H(w.Network.ToString().Replace('_', ' ')) + "</td>"
                    + "<td class=\"r\">" + Fmt.M(w.Depth) + "</td><td class=\"r\">" + w.Diameter.ToString("0", Ru) + "</td>"
                    + "<td class=\"r\">" + Fmt.M(w.RimLevel) + "</td><td>" + H(w.Material) + "</td>");
                foreach (string c in cols) sb.Append("<td>" + H(w.GetAttr(c)) + "</td>");
                sb.Append("</tr>");
            }
            sb.Append("</table>");
            return sb.ToString();
        }

        public static string NetworksReport(PlanDocument d)
        {
            // Lists every network shape, then one total row per network type, then the wells
            // table.
            var nets = d.AllShapesDeep().OfType<NetworkShape>().ToList();
            var sb = new StringBuilder("<h1>ВЕДОМОСТЬ ИНЖЕНЕРНЫХ СЕТЕЙ</h1><p>Адрес: " + H(d.FullAddress()) + "</p>");
            sb.Append("<table><tr><th>Вид сети</th><th>Обозначение</th><th>Длина, м</th><th>Диаметр, мм</th><th>Материал</th><th>Глубина, м</th></tr>");
            // The code cell falls back to the network type's default code from Networks.CodeOf
            // when the shape has none.
            foreach (NetworkShape n in nets.OrderBy(x => x.Network))
                sb.Append("<tr><td>" + H(n.Network.ToString().Replace('_', ' ')) + "</td><td class=\"c\">" + H(string.IsNullOrEmpty(n.Code) ? Networks.CodeOf(n.Network) : n.Code) + "</td>"
                    + "<td class=\"r\">" + n.LengthM + "</td><td class=\"r\">" + n.Diameter.ToString("0", Ru) + "</td>"
                    + "<td>" + H(n.Material) + "</td><td class=\"r\">" + Fmt.M(n.Depth) + "</td></tr>");
            // Groups follow the order in which each network type first appears, not the sorted
            // order of the rows above. Each total recomputes the length from the points times
            // Fmt.K rather than summing the LengthM values shown per row.
            foreach (var g in nets.GroupBy(n => n.Network))
                sb.Append("<tr class=\"tot\"><td colspan=\"2\">Итого: " + H(g.Key.ToString().Replace('_', ' ')) + "</td><td class=\"r\">" + Fmt.M(g.Sum(x => Geo.Length(x.Points)) * Fmt.K) + "</td><td colspan=\"3\"></td></tr>");
            sb.Append("</table><h1>ВЕДОМОСТЬ КОЛОДЦЕВ</h1>" + WellsTable(d) + Signatures(d));
            return Page("Ведомость сетей", sb.ToString());
        }

        /// <summary>
        /// Lists the area and perimeter of measurable shapes, numbered consecutively. Shapes
        /// matching none of the branches are skipped and take no number.
        /// </summary>
        public static string AreasReport(PlanDocument d)
        {
            var sb = new StringBuilder("<h1>ПЛОЩАДИ ЭЛЕМЕНТОВ</h1><table><tr><th>№</th><th>Объект</th><th>Слой</th><th>Площадь, м²</th><th>Периметр, м</th></tr>");
            int i = 1; float k = Fmt.K;
            foreach (Shape s in d.AllShapesDeep())
            {
                RoomShape r; PlotShape p; PolylineShape pl; RectShape rc;
                float area, per;
                // Branches are tried in order. Rooms and plots supply their own values. Closed
                // polylines with at least three points use Geo.Area, and their perimeter adds the
                // first point again to close the ring. Rectangles outside the Оформление layer use
                // width times height, and EllipseShape instances are left out. The scale is
                // squared for areas: a 100×50 rectangle with k 0.01 gives 0.5 m² and a 3 m
                // perimeter.
                if ((r = s as RoomShape) != null) { area = r.Area; per = r.Perimeter; }
                else if ((p = s as PlotShape) != null) { area = p.Area; per = p.Perimeter(); }
                else if ((pl = s as PolylineShape) != null && pl.Closed && pl.Points.Count > 2) { area = Geo.Area(pl.Points) * k * k; per = Geo.Length(pl.Points.Concat(new[] { pl.Points[0] }).ToList()) * k; }
                else if ((rc = s as RectShape) != null && !(s is EllipseShape) && rc.Layer != "Оформление") { area = rc.W * rc.H * k * k; per = 2 * (rc.W + rc.H) * k; }
                else continue;
                sb.Append("<tr><td class=\"c\">" + (i++) + "</td><td>" + H(s.Kind) + "</td><td>" + H(s.Layer) + "</td><td class=\"r\">" + Fmt.Area(area) + "</td><td class=\"r\">" + Fmt.M(per) + "</td></tr>");
            }
            sb.Append("</table>");
            return Page("Площади элементов", sb.ToString());
        }

        /// <summary>
        /// Lists each shape that has attributes, with all name/value pairs joined by line breaks in
        /// one cell. Names and values are encoded, while the b and br markup between them is not.
        /// </summary>
        public static string AttributesReport(PlanDocument d)
        {
            var sb = new StringBuilder("<h1>ОТЧЁТ ПО АТРИБУТАМ</h1><table><tr><th>№</th><th>Объект</th><th>Слой</th><th>Атрибуты</th></tr>");
            int i = 1;
            foreach (Shape s in d.AllShapesDeep().Where(x => x.Attributes != null && x.Attributes.Count > 0))
                sb.Append("<tr><td class=\"c\">" + (i++) + "</td><td>" + H(s.Kind) + "</td><td>" + H(s.Layer) + "</td>"
                    + "<td>" + string.Join("<br>", s.Attributes.Select(a => "<b>" + H(a.Name) + "</b>: " + H(a.Value))) + "</td></tr>");
            // i is still 1 only if no shape was listed, so the explanatory row replaces an empty
            // table.
            if (i == 1)
                sb.Append("<tr><td colspan=\"4\">Объектов с пользовательскими атрибутами нет. Добавьте атрибуты в свойствах объекта (группа «Атрибуты»).</td></tr>");
            sb.Append("</table>");
            return Page("Отчёт по атрибутам", sb.ToString());
        }

        /// <summary>
        /// Flat room list, ordered by floor, apartment and number through NumKey. It is used by the
        /// {{ROOMS}} template token. Living kind and MainAux are printed by their enum names.
        /// </summary>
        public static string RoomsTable(PlanDocument d)
        {
            var sb = new StringBuilder("<table><tr><th>Этаж</th><th>Квартира</th><th>№</th><th>Назначение</th><th>Тип</th><th>Осн./Вспом.</th><th>Площадь, м²</th><th>Высота, м</th></tr>");
            foreach (RoomShape r in Rooms(d).OrderBy(x => NumKey(x.Floor)).ThenBy(x => NumKey(x.Apartment)).ThenBy(x => NumKey(x.Number)))
                sb.Append("<tr><td class=\"c\">" + H(r.Floor) + "</td><td class=\"c\">" + H(r.Apartment) + "</td><td class=\"c\">" + H(r.Number) + "</td>"
                    + "<td>" + H(r.Purpose) + "</td><td>" + r.Living + "</td><td>" + r.MainAux + "</td>"
                    + "<td class=\"r\">" + A0(r.Area) + "</td><td class=\"r\">" + Fmt.M(r.Height) + "</td></tr>");
            sb.Append("</table>");
            return sb.ToString();
        }
        // --- шаблоны HTML с тегами ----------------------------------------
        public const string Tokens =
            "{{ADDRESS}} {{CITY}} {{STREET}} {{HOUSE}} {{LITERA}} {{OBJECT}} {{PURPOSE}} {{INV}} {{CAD}} {{ORG}} {{EXECUTOR}} {{DATE}} {{YEAR}} " +
            "{{FLOORS}} {{WALLS}} {{AREA_ALL}} {{AREA_TOTAL}} {{AREA_LIVING}} {{AREA_AUX}} {{AREA_SUMMER}} {{APARTMENTS}} " +
            "{{EXPLICATION}} {{ROOMS}} {{PLAN_IMAGE}} {{COORDS}} {{WELLS}}";

        /// <summary>
        /// Template folder under the user's application data. When the folder is missing, reading
        /// the property creates it and writes the two sample templates as UTF-8. An existing folder
        /// is left untouched, so deleted samples are not recreated.
        /// </summary>
        public static string TemplateDir
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Inventory", "ReportTemplates");
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                    File.WriteAllText(Path.Combine(dir, "Справка о площади.html"), SampleCertificate, Encoding.UTF8);
                    File.WriteAllText(Path.Combine(dir, "Поэтажный план с экспликацией.html"), SamplePlan, Encoding.UTF8);
                }
                return dir;
            }
        }

        /// <summary>
        /// Sample area certificate that uses only text and area tokens.
        /// </summary>
        const string SampleCertificate = @"<!DOCTYPE html><html><head><meta charset=""utf-8""><style>body{font-family:'Times New Roman';font-size:12pt;margin:30px}h1{text-align:center;font-size:15pt}td,th{border:1px solid #000;padding:3px}table{border-collapse:collapse;width:100%}</style></head><body>
<p style=""text-align:center"">{{ORG}}</p>
<h1>СПРАВКА<br>о площади объекта недвижимости</h1>
<p>Дана о том, что объект «{{OBJECT}}», расположенный по адресу: <b>{{ADDRESS}}</b>, литера {{LITERA}}, инвентарный № {{INV}}, по данным обследования от {{DATE}} имеет:</p>
<table><tr><td>Площадь всех частей здания</td><td>{{AREA_ALL}} кв.м</td></tr><tr><td>Общая площадь</td><td>{{AREA_TOTAL}} кв.м</td></tr><tr><td>Жилая площадь</td><td>{{AREA_LIVING}} кв.м</td></tr><tr><td>Подсобная площадь</td><td>{{AREA_AUX}} кв.м</td></tr><tr><td>Количество квартир</td><td>{{APARTMENTS}}</td></tr></table>
<p>Справка выдана для предъявления по месту требования.</p>
<p style=""margin-top:40px"">Исполнитель ______________ {{EXECUTOR}}</p></body></html>";

        /// <summary>
        /// Sample plan template that combines {{PLAN_IMAGE}} and the {{EXPLICATION}} fragment.
        /// </summary>
        const string SamplePlan = @"<!DOCTYPE html><html><head><meta charset=""utf-8""><style>body{font-family:'Times New Roman';font-size:11pt;margin:20px}h1{text-align:center;font-size:14pt}td,th{border:1px solid #000;padding:2px 4px;font-size:9pt}table{border-collapse:collapse;width:100%}img{max-width:100%}</style></head><body>
<h1>ПОЭТАЖНЫЙ ПЛАН</h1><p>Адрес: {{ADDRESS}}, литера {{LITERA}}</p>
<p style=""text-align:center"">{{PLAN_IMAGE}}</p>
<h1>ЭКСПЛИКАЦИЯ</h1>{{EXPLICATION}}
<p>Исполнитель ______________ {{EXECUTOR}} &nbsp;&nbsp; {{DATE}}</p></body></html>";

        /// <summary>
        /// Fills a template by plain, case-sensitive string replacement. Document text tokens are
        /// HTML-encoded, while fragment tokens insert ready-made HTML tables. Tokens not in this
        /// list stay as written. Every fragment is built even if the template never uses its token,
        /// because all arguments are evaluated first.
        /// </summary>
        public static string ApplyTemplate(string tpl, PlanDocument d, string planImage)
        {
            var t = Sum(Rooms(d));
            // Only the apartment count is needed here; the room-count breakdown is discarded.
            int apts; RoomCounts(d, out apts);
            return tpl
                .Replace("{{ADDRESS}}", H(d.FullAddress())).Replace("{{CITY}}", H(d.City)).Replace("{{STREET}}", H(d.Street))
                .Replace("{{HOUSE}}", H(d.House)).Replace("{{LITERA}}", H(d.Litera)).Replace("{{OBJECT}}", H(d.ObjectName))
                .Replace("{{PURPOSE}}", H(d.Purpose)).Replace("{{INV}}", H(d.InventoryNumber)).Replace("{{CAD}}", H(d.CadastralNumber))
                .Replace("{{ORG}}", H(d.Organization)).Replace("{{EXECUTOR}}", H(d.Executor)).Replace("{{DATE}}", H(d.SurveyDate)).Replace("{{YEAR}}", H(d.BuildYear))
                .Replace("{{FLOORS}}", H(d.Floors)).Replace("{{WALLS}}", H(d.WallsMaterial))
                .Replace("{{AREA_ALL}}", A0(t.All)).Replace("{{AREA_TOTAL}}", A0(t.Total)).Replace("{{AREA_LIVING}}", A0(t.Living))
                .Replace("{{AREA_AUX}}", A0(t.Aux)).Replace("{{AREA_SUMMER}}", A0(t.Summer)).Replace("{{APARTMENTS}}", apts.ToString())
                .Replace("{{EXPLICATION}}", ExplicationTable(d)).Replace("{{ROOMS}}", RoomsTable(d))
                .Replace("{{PLAN_IMAGE}}", string.IsNullOrEmpty(planImage) ? "" : "<img src=\"" + H(planImage) + "\">")
                .Replace("{{COORDS}}", CoordsTable(d)).Replace("{{WELLS}}", WellsTable(d));
        }
    }
}

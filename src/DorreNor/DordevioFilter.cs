/*
 * Builds SQL Server WHERE, ORDER BY and SELECT text from filter and sort descriptions that are
 * exchanged as data contracts. Each DordevioFilterField turns one column, operator and typed value
 * into a condition text, and some fields resolve their value to a display name through a web
 * service when constructed. DordevioFilterTable joins the non-empty conditions with each field's
 * AND/OR and rewrites date ranges and several special columns into subqueries. It wraps the result
 * in WHERE and appends ordering from a DordevioOrderByFieldList, with a numeric-aware rewrite when
 * the first sort term is CANEVAS_REF.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using DorreNor.ReferentWS;

namespace DorreNor
{
    /// <summary>
    /// One filter condition: a column name, a value kind, the comparison, the operator that joins
    /// it to the previous condition, and a name/value pair used for display and for numeric values.
    /// </summary>
    [DataContract]
    public class DordevioFilterField
    {
        // internal members
        protected Dorrenor_type m_data_type;
        protected DordevioConcatOperator m_concat_operator;
        protected DordevioCompareOperator m_compare_operator;
        protected DordevioSelectionList m_selection_list;
        protected string m_field_name = "";
        protected string m_caption = "";
        protected string m_filter_value = "";
        /// <summary>
        /// Starts as an empty pair, so NameValue.Name and NameValue.Value can be read without null
        /// checks.
        /// </summary>
        protected NameValueItem m_name_value = new NameValueItem("", "");
        protected bool m_view_visible = true;

        // Constructors
        public DordevioFilterField() { }
        /// <summary>
        /// FieldName is assigned first because the lookup below branches on it; all other
        /// properties are set afterwards from the arguments, with filter_value possibly cleared by
        /// the lookup.
        /// </summary>
        public DordevioFilterField(string field_name, Type data_type, string caption, string filter_value, 
            DordevioCompareOperator compare_operator, DordevioConcatOperator concat_operator, bool is_view_visible)
        {
            FieldName = field_name;

            // The lookup runs only for these two names and only when a value is given; the second
            // name is a single FieldName holding two columns separated by |, which
            // DordevioFilterTable.SqlFilterString splits again.
            if (FieldName == "RGE_UNITE_ID" || FieldName == "RGE_NUM_VERIF|RGE_NOM_VERIF")
            {
                if (!string.IsNullOrEmpty(filter_value))
                {
                    using (Acteurs aws = new Acteurs())
                    {
                        LogManager.Debug("DordevioFilterField_DordevioFilterField_Begin");

                        string _name = string.Empty;
                        System.Data.DataSet data;

                        // The service address is read from the ReferentWS app setting on every
                        // construction.
                        aws.Url = System.Configuration.ConfigurationManager.AppSettings["ReferentWS"];

                        if (FieldName == "RGE_UNITE_ID")
                        {
                            // The unit is looked up by the raw value; the display name is built
                            // below from the ORGSA and LIBELLE columns of the first row.
                            data = aws.InfoUniteProd_2(filter_value);
                        }
                        else
                        {
                            // Applicable aux 2 champs : RGE_NUM_VERIF et RGE_NOM_VERIF
                            data = aws.InfoActeur_2(string.Empty, filter_value);
                        }

                        // A null DataSet, a DataSet with no table, or a table with no row all
                        // leave _name empty.
                        if (data != null && data.Tables.Count>0 && data.Tables[0].Rows.Count>0)
                        {
                            if (FieldName == "RGE_UNITE_ID")
                            {
                                _name = data.Tables[0].Rows[0]["ORGSA"].ToString() + " " + data.Tables[0].Rows[0]["LIBELLE"].ToString();
                            }
                            else
                            {
                                // The NOM of the first row is wrapped in %, so a name ABC is
                                // stored as %ABC%.
                                _name ="%" + data.Tables[0].Rows[0]["NOM"].ToString() + "%";
                            }
                        }

                        // An empty name means nothing was found; clearing filter_value makes
                        // FilterValue empty, and SqlFilterString then returns "", so the field
                        // drops out of the WHERE clause.
                        if (string.IsNullOrEmpty(_name))
                            filter_value = string.Empty;

                        // The pair keeps the resolved name with the possibly cleared raw value;
                        // for _number fields SqlFilterString uses this Value in preference to
                        // FilterValue.
                        NameValue = new NameValueItem(_name, filter_value);

                        LogManager.Debug("DordevioFilterField_DordevioFilterField_End");
                    }
                }
            }

            FilterValue = filter_value;
            // The CLR type is reduced to one of three Dorrenor_type kinds by GetDataType, with
            // null giving _string.
            DataType = GetDataType(data_type);
            Caption = caption;
            CompareOperator = compare_operator;
            ConcatenationOperator = concat_operator;
            IsViewVisible = is_view_visible;
        }

        // Data members
        [DataMember]
        public string FieldName { get { return m_field_name; } set { m_field_name = value; } }
        [DataMember]
        public Dorrenor_type DataType { get { return m_data_type; } set { m_data_type = value; } }
        [DataMember]
        public string Caption { get { return m_caption; } set { m_caption = value; } }
        [DataMember]
        public bool IsViewVisible { get { return m_view_visible; } set { m_view_visible = value; } }

        /// <summary>
        /// The getter recreates an empty pair if deserialization left the field null. The setter
        /// ignores null and stores a new NameValueItem built from the given Name and Value.
        /// </summary>
        [DataMember]
        public NameValueItem NameValue
        {
            get { if (m_name_value == null) m_name_value = new NameValueItem("", ""); return m_name_value; }
            set
            {
                if (value == null) return;
                m_name_value = new NameValueItem(value.Name, value.Value);
            }
        }
        
        [DataMember]
        public string FilterValue { get { return m_filter_value; } set { m_filter_value = value; } }
        [DataMember]
        public DordevioCompareOperator CompareOperator { get { return m_compare_operator; } set { m_compare_operator = value; } }
        [DataMember]
        public DordevioConcatOperator ConcatenationOperator { get { return m_concat_operator; } set { m_concat_operator = value; } }
        [DataMember]
        public DordevioSelectionList SelectionList { get { return m_selection_list; } set { m_selection_list = value; } }

        /// <summary>
        /// Dates count as strings here so that FilterValueString quotes them; SqlFilterString
        /// replaces the quoted date with a CONVERT expression when the value parses.
        /// </summary>
        public bool IsString
        {
            get
            {
                switch (m_data_type)
                {
                    case Dorrenor_type._string:
                    case Dorrenor_type._datetime:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Returns "" for no value. For _string and _datetime the value is wrapped in single quotes
        /// with each inner quote doubled, so O'Neil becomes 'O''Neil'. _number values are returned
        /// unquoted.
        /// </summary>
        protected string FilterValueString
        {
            get
            {
                if(string.IsNullOrEmpty(m_filter_value))
                {
                    return "";
                }

                if(IsString)
                {
                    return  "'" + m_filter_value.Replace("'", "''") + "'";
                }
                return m_filter_value;
            }
        }

        // Access
        public string SqlFilterString
        {
            // Produces "column operator value" with no surrounding parentheses, or "" when either
            // the column name or the value is empty; DordevioFilterTable wraps and joins these
            // results.
            get
            {
                if(string.IsNullOrEmpty(m_field_name) || string.IsNullOrEmpty(m_filter_value))
                {
                    return "";
                }

                string value = this.FilterValueString;

                // The date is parsed with the fr-FR culture, so the day comes before the month; if
                // parsing fails, the quoted text from FilterValueString is kept unchanged.
                if (DataType == Dorrenor_type._datetime)
                {
                    DateTime dateValue = DateTime.Now;
                    CultureInfo cInfo = new CultureInfo("fr-FR");

                    if (DateTime.TryParse(m_filter_value, cInfo, DateTimeStyles.AssumeLocal, out dateValue) == true)
                    {
                        // Each operator compares against a whole-day bound. >= and < use midnight,
                        // and > and <= use 23:59:59.998 of the same day, so ">= D" includes all of
                        // day D and "< D" excludes all of it.
                        switch (CompareOperator)
                        {
                            case DordevioCompareOperator.greater_than_or_equal:
                                value = "CONVERT(datetime,'" + string.Format("{0:yyyy-MM-dd}", dateValue) + " 00:00:00',120)";
                                break;
                            case DordevioCompareOperator.greater_than:
                                value = "CONVERT(datetime,'" + string.Format("{0:yyyy-MM-dd}", dateValue) + " 23:59:59:998',120)";
                                break;
                            case DordevioCompareOperator.less_than_or_equal:
                                value = "CONVERT(datetime,'" + string.Format("{0:yyyy-MM-dd}", dateValue) + " 23:59:59:998',121)";
                                break;
                            case DordevioCompareOperator.less_than:
                                value = "CONVERT(datetime,'" + string.Format("{0:yyyy-MM-dd}", dateValue) + " 00:00:00',120)";
                                break;
                            // Equality on a date becomes a range over the whole day, and
                            // CompareOperator is rewritten to between so that the operator text
                            // matches the "x and y" value. The change persists, but a later read
                            // hits the between case and yields the same range.
                            case DordevioCompareOperator.equal:
                                CompareOperator = DordevioCompareOperator.between;
                                value = "CONVERT(datetime,'" + string.Format("{0:yyyy-MM-dd}", dateValue) + " 00:00:00',120)";
                                value = value + " and CONVERT(datetime,'" + string.Format("{0:yyyy-MM-dd}", dateValue) + " 23:59:59:998',121)";

                                break;
                            // Inequality likewise becomes NOT between over the whole day and
                            // permanently changes CompareOperator to NOT_between.
                            case DordevioCompareOperator.not_equal:
                                CompareOperator = DordevioCompareOperator.NOT_between;
                                value = "CONVERT(datetime,'" + string.Format("{0:yyyy-MM-dd}", dateValue) + " 00:00:00',120)";
                                value = value + " and CONVERT(datetime,'" + string.Format("{0:yyyy-MM-dd}", dateValue) + " 23:59:59:998',121)";
                                break;
                            case DordevioCompareOperator.between:
                                value = "CONVERT(datetime,'" + string.Format("{0:yyyy-MM-dd}", dateValue) + " 00:00:00',120)";
                                value = value + " and CONVERT(datetime,'" + string.Format("{0:yyyy-MM-dd}", dateValue) + " 23:59:59:998',121)";
                                break;
                            case DordevioCompareOperator.NOT_between:
                                value = "CONVERT(datetime,'" + string.Format("{0:yyyy-MM-dd}", dateValue) + " 00:00:00',120)";
                                value = value + " and CONVERT(datetime,'" + string.Format("{0:yyyy-MM-dd}", dateValue) + " 23:59:59:998',121)";
                                break;
                            // The remaining operators (like, not_like, IN, NOT_in) compare against
                            // the date alone, written as yyyy/MM/dd with style 111.
                            default:
                                value = "CONVERT(datetime,'" + string.Format("{0:yyyy/MM/dd}", dateValue) + "',111)";
                                break;
                        }
                    }
                }
                else if (DataType == Dorrenor_type._number)
                {
                    // Pour filtrer sur un champ numérique, on envoie l'id choisi, sinon la valeur saisie, en littéral échappé.
                    value = "'" + (string.IsNullOrEmpty(this.NameValue.Value) ? m_filter_value : this.NameValue.Value).Replace("'", "''") + "'";
                }

                // For like, the quotes added earlier are removed and the value is re-quoted with a
                // trailing %, giving a prefix match: field NOM with value Ab yields NOM Like
                // 'Ab%'. Inner quotes stay doubled, and any % or _ already in the value also act
                // as wildcards.
                if (m_compare_operator == DordevioCompareOperator.like)
                {
                    // Supprime les caractètes ' du début et du  la fin de la chaîne
                    if (value.Substring(0, 1) == "'")
                    {
                        value = value.Remove(0, 1);
                    }
                    if (value.Substring(value.Length - 1, 1) == "'")
                    {
                        value = value.Remove(value.Length - 1);
                    }
                    return m_field_name + DordevioFilterOperators.CompareString(m_compare_operator) + "'" + value + "%'";
                }
                else
                {
                    // The parts are joined directly, so a _string field ETAT with value X and
                    // equal yields ETAT='X', and a _number field with value 5 yields ETAT='5'.
                    return m_field_name + DordevioFilterOperators.CompareString(m_compare_operator) + value;
                }
            }
        }

        /// <summary>
        /// DateTime maps to _datetime. Int32, Int64, UInt32, UInt64, Single and Double map to
        /// _number. Null and every other type, including Decimal and the smaller integer types, map
        /// to _string, so their values get quoted.
        /// </summary>
        public static Dorrenor_type GetDataType(Type sys_type)
        {
            // if null create _string type data
            if(sys_type == null)
            {
                return Dorrenor_type._string;
            }
            if(sys_type == typeof(System.DateTime))
            {
                return Dorrenor_type._datetime;
            }
            if (sys_type == typeof(System.Int32) || sys_type == typeof(System.Int64) || 
                sys_type == typeof(System.UInt32) || sys_type == typeof(System.UInt64))
            {
                return Dorrenor_type._number;
            }
            if (sys_type == typeof(System.Single) || sys_type == typeof(System.Double))
            {
                return Dorrenor_type._number;
            }
            return Dorrenor_type._string;
        }
    }

    /// <summary>
    /// Translates the operator enums into SQL keywords. Word operators are padded with spaces and
    /// symbol operators are not, because callers concatenate the result directly between the column
    /// and the value.
    /// </summary>
    public static class DordevioFilterOperators
    {
        public static string ConcatenationString(DordevioConcatOperator op)
        {
            switch (op)
            {
                case DordevioConcatOperator.and: return "AND";
                case DordevioConcatOperator.or: return "OR";
                // Reached for any enum value not listed; DordevioFilterTable.SqlFilterString calls
                // this for each non-empty condition after the first.
                default: throw new Exception("Unknown concatenation operator!");
            }
        }
        
        public static string CompareString(DordevioCompareOperator op)
        {
            switch (op)
            {
                case DordevioCompareOperator.equal: return "=";
                case DordevioCompareOperator.greater_than: return ">";
                case DordevioCompareOperator.greater_than_or_equal: return ">=";
                case DordevioCompareOperator.less_than: return "<";
                case DordevioCompareOperator.less_than_or_equal: return "<=";
                case DordevioCompareOperator.like: return " Like ";
                case DordevioCompareOperator.not_equal: return "!=";
                case DordevioCompareOperator.not_like: return " NOT like ";
                case DordevioCompareOperator.IN: return " IN ";
                case DordevioCompareOperator.NOT_in: return " NOT IN ";
                case DordevioCompareOperator.between: return " between ";
                case DordevioCompareOperator.NOT_between: return " NOT between ";
                // Every field that has both a name and a value reaches this call through its
                // SqlFilterString, so an unmapped operator on any such field makes the whole query
                // build throw.
                default: throw new Exception("Unknown compare operator!");
            }
        }
    }

    /// <summary>
    /// Holds a table name, a view name, the filter fields and the sort fields, and produces
    /// complete SELECT statements from them.
    /// </summary>
    [DataContract]
    public class DordevioFilterTable
    {
        protected string m_table_name = "";
        protected string m_view_name = "";
        protected List<DordevioFilterField> m_fields = new List<DordevioFilterField>();
        protected DordevioOrderByFieldList m_order_by_fields = new DordevioOrderByFieldList();

        /// <summary>
        /// Carried in the contract for callers; none of the SQL builders here read or write it.
        /// </summary>
        protected ServiceStatus m_status = new ServiceStatus();

        // Constructors
        public DordevioFilterTable() { }
        public DordevioFilterTable(string table_name, string view_name)
        {
            TableName = table_name;
            ViewName = view_name;
        }

        [DataMember]
        public string TableName { get { return m_table_name; } set { m_table_name = value; } }
        [DataMember]
        public string ViewName { get { return m_view_name; } set { m_view_name = value; } }
        
        [DataMember]
        public ServiceStatus Status { get { return m_status; } set {if( value == null) return; m_status = value;} }

        /// <summary>
        /// The getter recreates an empty list if deserialization left it null, and the setter
        /// ignores null. The indexer and SqlFilterString read m_fields directly and check for null
        /// themselves.
        /// </summary>
        [DataMember]
        public List<DordevioFilterField> FilterFields
        {
            get { if(m_fields == null) m_fields = new List<DordevioFilterField>(); return m_fields; }
            set { if (value == null) return; m_fields = value; }
        }

        [DataMember]
        public DordevioOrderByFieldList OrderByFields
        {
            get {return m_order_by_fields;}
            set {if (value == null) return; m_order_by_fields = value;}
        }

        // indexer
        public DordevioFilterField this[string field_name]
        {
            // Searches case-insensitively by FieldName and returns the first match. It returns
            // null for an empty name, an empty list or no match, so later duplicates cannot be
            // reached through it.
            get
            {
                if (string.IsNullOrEmpty(field_name) || m_fields == null || m_fields.Count <= 0) return null;
                foreach (DordevioFilterField ff in m_fields)
                {
                    if (string.Compare(ff.FieldName, field_name, true) == 0) return ff;
                }
                return null;
            }
        }

        // Methods
        public bool AddFilterField(string field_name, Type data_type, string caption, string field_value,
            DordevioCompareOperator compare_operator, DordevioConcatOperator concat_operator, bool is_view_visible)
        {
            // An empty name is rejected with false. Otherwise the field is appended even when one
            // with the same name already exists, and construction may call the web service for
            // RGE_UNITE_ID and the verifier field.
            if(string.IsNullOrEmpty(field_name))
            {
                return false;   
            }

            FilterFields.Add(new DordevioFilterField(field_name, data_type, caption, field_value, compare_operator, concat_operator, is_view_visible));
            return true;
        }

        // Access
        public string SqlFilterString
        {
            // Each field with a non-empty condition is wrapped in parentheses, and the field's own
            // concatenation operator is placed before it; the first emitted field's operator is
            // ignored. Fields A='x' then B='y' with and give " WHERE ((A='x') AND(B='y'))". The
            // result is "" when no field contributes.
            get
            {
                if (m_fields == null || m_fields.Count <= 0)
                {
                    return "";
                }

                string filter_string = "";
                string str_all = "";

                foreach (DordevioFilterField ff in m_fields)
                {
                    // Reading this has side effects for date fields: equal and not_equal are
                    // rewritten to between and NOT_between, which is why the switch below handles
                    // each of those pairs together.
                    string filter = ff.SqlFilterString;
                    if (!string.IsNullOrEmpty(filter))
                    {
                        if(str_all.Length > 0)
                        {
                            str_all += " " + DordevioFilterOperators.ConcatenationString(ff.ConcatenationOperator);
                        }
                        
                        // A date clause is rebuilt from FilterValue, with the operator written
                        // inside each case, instead of using the field's own condition text; that
                        // text is used only when the date does not parse.
                        if(ff.DataType == Dorrenor_type._datetime)
                        {
                            string value = ff.FilterValue;
                            DateTime dateValue = DateTime.Now;
                            CultureInfo cInfo = new CultureInfo("fr-FR");

                            if (DateTime.TryParse(value, cInfo, DateTimeStyles.AssumeLocal, out dateValue) == true)
                            {
                                switch (ff.CompareOperator)
                                {
                                    case DordevioCompareOperator.greater_than_or_equal:
                                        value = ">= CONVERT(datetime,'" + string.Format("{0:yyyy-MM-dd}", dateValue) + " 00:00:00',120)";
                                        break;
                                    case DordevioCompareOperator.greater_than:
                                        value = "> CONVERT(datetime,'" + string.Format("{0:yyyy-MM-dd}", dateValue) + " 23:59:59:998',121)";
                                        break;
                                    case DordevioCompareOperator.less_than_or_equal:
                                        value = "<= CONVERT(datetime,'" + string.Format("{0:yyyy-MM-dd}", dateValue) + " 23:59:59:998',121)";
                                        break;
                                    case DordevioCompareOperator.less_than:
                                        value = "< CONVERT(datetime,'" + string.Format("{0:yyyy-MM-dd}", dateValue) + " 00:00:00',120)";
                                        break;
                                    case DordevioCompareOperator.equal:
                                    case DordevioCompareOperator.between:
                                        value = "between CONVERT(datetime,'" + string.Format("{0:yyyy-MM-dd}", dateValue) + " 00:00:00',120)";
                                        value = value + " and CONVERT(datetime,'" + string.Format("{0:yyyy-MM-dd}", dateValue) + " 23:59:59:998',121)";
                                        
                                        break;
                                    case DordevioCompareOperator.not_equal:
                                    case DordevioCompareOperator.NOT_between:
                                        value = "NOT between CONVERT(datetime,'" + string.Format("{0:yyyy-MM-dd}", dateValue) + " 00:00:00',120)";
                                        value = value + " and CONVERT(datetime,'" + string.Format("{0:yyyy-MM-dd}", dateValue) + " 23:59:59:998',121)";
                                        break;
                                    default:
                                        value = DordevioFilterOperators.CompareString(ff.CompareOperator) + " CONVERT(datetime,'" + string.Format("{0:yyyy/MM/dd}", dateValue) + "',111)";
                                        break;
                                }
                                str_all += "(" + ff.FieldName + " " + value + ")";
                            }
                            else
                            {
                                str_all += "(" + filter + ")";
                            }
                        }
                        else
                        {
                            // Handles the combined verifier field, an equality whose left side
                            // holds two columns separated by |.
                            // RGE_NUM_VERIF|RGE_NOM_VERIF='12|ABC' becomes RGE_NUM_VERIF = '12' OR
                            // RGE_NOM_VERIF like 'ABC%', kept grouped by the parentheses added
                            // below. A value with no | compares only the first column. A value
                            // containing = splits into more than two pieces, so this rewrite is
                            // skipped.
                            string[] vs = filter.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
                            if (vs.Length == 2)
                            {
                                string[] vsA = vs[0].Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                                if (vsA.Length == 2)
                                {
                                    string[] vsB = vs[1].Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                                    
                                    if(vsB.Length == 2)
                                    {
                                        // The first value piece keeps its opening quote and gets
                                        // its closing quote here. The last character of the second
                                        // piece, its closing quote, is removed before % is
                                        // appended.
                                        filter = vsA[0] + " = " + vsB[0] + "' OR " + vsA[1] + " like '" + vsB[1].Remove(vsB[1].Length - 1) + "%'";
                                    }
                                    else if(vsB.Length == 1)
                                    {
                                        filter = vsA[0] + " = " + vsB[0];
                                    }
                                }
                            }

                            // Filtre sur des ids de rapports, on doit convertir vers une clause de condition SQL
                            // on utilise une fonction SQL individuelle pour filtrer sur des ids
                            if (filter.Contains("ids_rapports"))
                            {
                                // The marker and every = are removed and the rest becomes the
                                // function argument, so ids_rapports='1,2' turns into a subquery
                                // over dbo.[F_canevas_reports_ids]('1,2'). These Contains tests
                                // match anywhere in the clause and run in sequence, so each later
                                // test sees the result of earlier rewrites.
                                string ids_ = filter.Replace("ids_rapports", string.Empty).Replace("=", string.Empty).Trim();

                                filter = "CANEVAS_ID in (select distinct canevas_id from dbo.[F_canevas_reports_ids](" + ids_ + "))";
                            }
                            // ETAT is compared against NameValue.Name rather than FilterValue,
                            // always with =, whatever operator was chosen; an unset NameValue
                            // gives ETAT=''.
                            if (ff.FieldName == "ETAT")
                            {
                                filter = ff.FieldName + "='" + ff.NameValue.Name.Replace("'", "''") + "'";

                            }
                            // With the like operator, IdentifiantEquip Like 'AB%' loses the column
                            // name and the exact word Like, leaving 'AB%' as the argument to
                            // dbo.[F_tvf_Identifiant].
                            if (filter.Contains("IdentifiantEquip"))
                            {
                                string Identifiants_ = filter.Replace("IdentifiantEquip", string.Empty).Replace("Like", string.Empty).Trim();
                                filter = "CANEVAS_ID in (select distinct canevas_id from dbo.[F_tvf_Identifiant](" + Identifiants_ + "))";
                            }
                            if (filter.Contains("rbq_id"))
                            {
                                // rbq_id='5' becomes a subquery on t_niveau1_ni1 with rbq_id='5'.
                                // The test is a case-sensitive substring match on the whole
                                // clause, so it applies to column names and values alike.
                                string rbq_ = filter.Replace("rbq_id", "").Replace("=", "").Trim();

                                filter = "canevas_id in (select distinct canevas_id from t_niveau1_ni1 where rbq_id=" + rbq_ + ")";

                            }

                            str_all += "(" + filter + ")";
                        }
                    }
                }

                if (str_all.Length > 0)
                {
                    // The result begins with a space, so it can be appended directly after a table
                    // or view name.
                    filter_string = " WHERE (" + str_all + ")";
                }

                return filter_string;
            }
        }

        /// <summary>
        /// Returns " ORDER BY ..." or "". It requires TableName to be set, even when called from
        /// SqlSelectViewString, and at least one sort field with a non-blank name.
        /// </summary>
        public string SqlOrderByString
        {
            get
            {
                if (string.IsNullOrEmpty(m_table_name))
                {
                    return "";
                }

                if (m_order_by_fields == null)
                {
                    return "";
                }
                string order_by = m_order_by_fields.SqlOrderByString;

                if (string.IsNullOrEmpty(order_by))
                {
                    return "";
                }

                // When the first sort term starts with CANEVAS_REF (case-insensitively), it is
                // replaced by two CASE expressions. One groups references by their leading
                // letters, and the other casts the digits after them to bigint, so TM9 sorts
                // before TM10 instead of after it as text. References with any other prefix give
                // NULL in both expressions.
                if (m_order_by_fields.SqlOrderByString.ToUpper().StartsWith("CANEVAS_REF"))
                {
                    // first_order is the text up to the first comma, so "CANEVAS_REF DESC, NOM"
                    // gives "CANEVAS_REF DESC". further_orders keeps the leading comma (", NOM")
                    // and is appended unchanged at the end.
                    string first_order = order_by.Split(',')[0];
                    string further_orders = order_by.Substring(first_order.Length);
                    order_by = @"CASE 
                                    WHEN SUBSTRING(canevas_ref,1,3) = 'EDT' THEN 'EDT'
                                    WHEN SUBSTRING(canevas_ref,1,3) = 'PPB' THEN 'PPB'
                                    WHEN SUBSTRING(canevas_ref,1,3) = 'EDL' THEN 'EDL'
                                    WHEN SUBSTRING(canevas_ref,1,3) = 'ESP' THEN 'ESP'
                                    WHEN SUBSTRING(canevas_ref,1,2) = 'TM' THEN 'TM'
                                    WHEN SUBSTRING(canevas_ref,1,2) = 'MS' THEN 'MS'
                                    WHEN SUBSTRING(canevas_ref,1,3) = 'NEW' THEN 'NEW'
                                 END";

                    // The direction of the first term is copied to both CASE expressions, so the
                    // prefix group and the number sort the same way.
                    if (first_order.ToUpper().EndsWith("DESC"))
                    {
                        order_by += " DESC";
                    }

                    order_by += @", CASE 
		                                WHEN SUBSTRING(canevas_ref,1,3) = 'NEW' THEN CAST(SUBSTRING(canevas_ref,4, 9) as bigint)
		                                WHEN SUBSTRING(canevas_ref,1,2) = 'TM' THEN CAST(SUBSTRING(canevas_ref,3, 10) as bigint)
                                        WHEN SUBSTRING(canevas_ref,1,2) = 'MS' THEN CAST(SUBSTRING(canevas_ref,3, 10) as bigint)
		                                WHEN SUBSTRING(canevas_ref,1,3) = 'EDT' THEN CAST(SUBSTRING(canevas_ref,4, 9) as bigint)
		                                WHEN SUBSTRING(canevas_ref,1,3) = 'PPB' THEN CAST(SUBSTRING(canevas_ref,4, 9) as bigint)
		                                WHEN SUBSTRING(canevas_ref,1,3) = 'EDL' THEN CAST(SUBSTRING(canevas_ref,4, 9) as bigint)
		                                WHEN SUBSTRING(canevas_ref,1,3) = 'ESP' THEN CAST(SUBSTRING(canevas_ref,4, 9) as bigint)
	                                END";

                    if (first_order.ToUpper().EndsWith("DESC"))
                    {
                        order_by += " DESC";
                    }
                    order_by += further_orders;
                }

                return " ORDER BY " + order_by;
            }
        }

        /// <summary>
        /// Produces "SELECT * FROM T", plus " WHERE (...)" and " ORDER BY ..." when present, with T
        /// taken from TableName. An empty TableName gives "", and the form with a WHERE clause
        /// begins with a space.
        /// </summary>
        public string SqlSelectString
        {
            get
            {
                if(string.IsNullOrEmpty(m_table_name))
                {
                    return "";
                }
                string filter = SqlFilterString;
                string order_by = SqlOrderByString;

                string sql_string = "";

                if (!string.IsNullOrEmpty(filter))
                {
                    sql_string = " SELECT * FROM " + m_table_name + filter;
                }
                else
                {
                    sql_string = "SELECT * FROM " + m_table_name;
                }

                if (!string.IsNullOrEmpty(order_by))
                {
                    sql_string += " " + order_by;
                }

                return sql_string;
            }
        }

        /// <summary>
        /// Works like SqlSelectString but uses ViewName, and an empty ViewName gives "". The ORDER
        /// BY part still depends on TableName.
        /// </summary>
        public string SqlSelectViewString
        {
            get
            {
                if (string.IsNullOrEmpty(m_view_name))
                {
                    return "";
                }
                string filter = SqlFilterString;
                string order_by = SqlOrderByString;

                string sql_string = "";

                if(!string.IsNullOrEmpty(filter))
                {
                    sql_string = " SELECT * FROM " + m_view_name + filter;
                }
                else
                {
                    sql_string = "SELECT * FROM " + m_view_name;
                }

                if (!string.IsNullOrEmpty(order_by))
                {
                    sql_string += " " + order_by;
                }

                return sql_string;
            }
        }

    }

    /// <summary>
    /// A single sort term: a column name and whether it sorts descending.
    /// </summary>
    [DataContract]
    public class DordevioOrderByField
    {
        // internal members
        protected bool m_sort_descending = false;
        protected string m_name = "";

        // Constructors
        public DordevioOrderByField() {}
        public DordevioOrderByField(string field_name, bool sort_descending)
        {
            m_name = field_name;
            m_sort_descending = sort_descending;
        }

        // Data members
        [DataMember]
        public string Name { get { return m_name; } set { m_name = value; } }
        [DataMember]
        public bool SortDescending { get { return m_sort_descending; } set { m_sort_descending = value; } }

        // Access
        public string SqlOrderByString
        {
            // Trims the name and appends " DESC" when descending. A null, empty or all-blank name
            // yields "", and GetSqlOrderByString then skips it.
            get
            {
                if (string.IsNullOrEmpty(m_name)) return "";
                string sql_order = m_name.Trim();
                if (string.IsNullOrEmpty(sql_order)) return "";
                if (m_sort_descending) sql_order = sql_order + " DESC";
                return sql_order;
            }
        }

    }

    /// <summary>
    /// The order of the list is the ORDER BY priority, with the first item sorting first.
    /// </summary>
    public class DordevioOrderByFieldList : List<DordevioOrderByField>
    {
        public DordevioOrderByFieldList() { }

        /// <summary>
        /// Searches case-insensitively by Name and returns the first match, or null when there is
        /// none.
        /// </summary>
        public DordevioOrderByField this[string field_name]
        {
            get
            {
                if ( Count <= 0) return null;
                foreach(DordevioOrderByField item in this)
                {
                    if (string.Compare(item.Name, field_name, true) == 0) return item;
                }
                return null;
            }
        }

        /// <summary>
        /// Joins the non-empty terms with ", ", so NOM ascending then DATE descending gives "NOM,
        /// DATE DESC". A null or empty list gives "".
        /// </summary>
        public static string GetSqlOrderByString(List<DordevioOrderByField> fields)
        {
            if (fields == null || fields.Count <= 0) return "";
            string sql = "";
            string new_order = "";

            foreach (DordevioOrderByField item in fields)
            {
                new_order = item.SqlOrderByString;
                if(!string.IsNullOrEmpty(new_order))
                {
                    if(sql.Length > 0)
                    {
                        sql = sql + ", ";
                    }
                    sql += new_order;
                }
            }

            return sql;
        }

        // Access
        public string SqlOrderByString
        {
            get
            {
                return GetSqlOrderByString(this);
            }
        }
    }
}

using System;
using System.Collections.Generic;

namespace SyviRo.Utils
{
	/// <summary>
	/// Parsing Sql query strings (extracting table names)
	/// </summary>
	public static class StringQueryParser
	{
		/// <summary>
		/// Is any of strings from array substring in string to search in
		/// </summary>
		private static bool IsStringContains(string str_where, string[] str_array) {
			// Returns true as soon as any element occurs in str_where by ordinal search; an empty
			// array gives false. Used to reject names that hold comment markers.
			bool res = false;
			foreach (string str_what in str_array) {
				if (str_where.IndexOfOrdinal(str_what) > -1) {
					res = true;
					break;
				}
			}
			return res;
		}

		/// <summary>
		/// Extracts the table names from the SQL query by the type of the query.
		/// </summary>
		/// <param name="sqlQuery">The SQL query.</param>
		/// <param name="selpos">The selpos.</param>
		/// <param name="queryType">Type of the query.</param>
		/// <param name="tableNames">The table names.</param>
		/// <param name="tableNamesStr">The table names STR.</param>
		public static void ExtractTableNames(string sqlQuery, int selpos, SqlQueryType queryType, ref List<string> tableNames, ref string tableNamesStr)
		{
			// No default branch, so a value outside the four cases leaves both ref arguments
			// untouched.
			switch (queryType)
			{
				case SqlQueryType.select:
					extractTableNamesFrom(sqlQuery, selpos, ref tableNames, ref tableNamesStr);
					break;
				case SqlQueryType.insert:
					extractTableNamesInsert(sqlQuery, selpos, ref tableNames, ref tableNamesStr);
					break;
				case SqlQueryType.delete:
					extractTableNamesDelete(sqlQuery, selpos, ref tableNames, ref tableNamesStr);
					break;
				case SqlQueryType.update:
					extractTableNamesUpdate(sqlQuery, selpos, ref tableNames, ref tableNamesStr);
					break;
			}
		}
		/// <summary>
		/// Extracts the name of the table.
		/// </summary>
		/// <param name="sqlFrom">From.</param>
		/// <param name="fromLst">From LST.</param>
		/// <param name="separLst">The separ LST.</param>
		private static void ExtractTableNames(string sqlFrom, out List<string> fromLst, out List<string> separLst) {
			// Throws on null before any list is created, so callers get no partial out values.
			ArgumentNullException.ThrowIfNull(sqlFrom);
			fromLst = new List<string>();
			separLst = new List<string>();
			sqlFrom = sqlFrom.PBTrim();
			int pos;
			string 
                tab, 
                separ, 
                sep;
			// Each pass takes one table expression plus the separator token after it and shortens
			// sqlFrom to what follows, so fromLst and separLst grow together and keep equal
			// length.
			while (sqlFrom != "") {
				pos = sqlFrom.SearchSqlBalance(1, -1, false, true, TaltatiaConstants.ConstEndTab, TaltatiaConstants.StandardBothBracketFirstEmptyStringArray, TaltatiaConstants.StandardBothBracketFirstEmptyStringArray, null, null, true);
				// With no further separator, the whole remainder is the last table expression.
				if (pos <= 0) pos = sqlFrom.Length + 1;
				tab = sqlFrom.PBLeft(pos - 1).PBRightTrim();
				separ = "";
				// The first ConstEndTab entry matching at pos (ignoring case) wins, so the order
				// of that array decides between tokens that share a prefix; if none matches, separ
				// stays empty and sep starts right at pos.
				foreach (string c in TaltatiaConstants.ConstEndTab) {
					if (string.Equals(sqlFrom.PBMid(pos, c.Length), c, StringComparison.OrdinalIgnoreCase)) {
						separ = c;
						break;
					}
				}
				sep = sqlFrom.PBMid(pos + separ.Length).PBLeftTrim();
				// An ON separator absorbs its join condition, so the condition text never turns
				// into a table entry.
				if (separ.EqualsIgnoreCase("ON")) {
					// A condition opening with a bracket is taken up to its matching closing
					// bracket first, giving a separator such as "ON (a.id = b.id)", and the scan
					// continues after it.
					if (sep.StartsWithOrdinal('(')) {
						pos = sep.SearchSqlBalance(2, -1, true, true, TaltatiaConstants.OnlyRightBracketStringArray, TaltatiaConstants.EmptyStringArray, TaltatiaConstants.EmptyStringArray, null, null, true);
						if (pos <= 0) pos = sep.Length + 1;
						separ += " " + sep.PBLeft(pos).PBRightTrim();
						sep = sep.PBMid(pos + 1).PBLeftTrim();
					}
					// Whatever remains of the condition, up to the next ConstEndTab token, is also
					// appended to the separator.
					pos = sep.SearchSqlBalance(1, -1, false, true, TaltatiaConstants.ConstEndTab, TaltatiaConstants.StandardBothBracketFirstEmptyStringArray, TaltatiaConstants.StandardBothBracketFirstEmptyStringArray, null, null, true);
					if (pos <= 0) pos = sep.Length + 1;
					separ += " " + sep.PBLeft(pos - 1).PBRightTrim();
					sep = sep.PBMid(pos).PBLeftTrim();
				}
				
				// Two separators in a row yield an empty tab; the new separator is then joined
				// onto the previous one instead of adding an empty table.
				if (string.IsNullOrEmpty(tab) && separLst.Count>0) {  //здесь проверка на separLst.Count<>0 не нужна, но для возможных косяков - чтоб не свалиться
					separLst[separLst.Count-1] = separLst[separLst.Count-1] + " " + separ;
				} else {
					fromLst.Add(tab);
					separLst.Add(separ);
				}
				sqlFrom = sep;
			}
		}

		/// <summary>
		/// Extracts the name of the table.
		/// </summary>
		/// <param name="sqlFrom">From.</param>
		/// <param name="tabLst">The tab LST.</param>
		/// <param name="aliasLst">The alias LST.</param>
		/// <param name="indexLst">The index LST.</param>
		/// <param name="separLst">The separ LST.</param>
		public static void ExtractTableNames(string sqlFrom,
				out List<string> tabLst, out List<string> aliasLst, out List<string> indexLst, out List<string> separLst
		) {
			tabLst = new List<string>();
			aliasLst = new List<string>();
			indexLst = new List<string>();
			// The private overload supplies the raw table expressions and separators; separLst is
			// passed through unchanged, so all four lists end up the same length.
			ExtractTableNames(sqlFrom, out List<string> fromLst, out separLst);
			foreach (string fromStr in fromLst) {
				int pos = 1;
				// A bracketed expression such as a derived table is skipped as a unit: the search
				// for the end of the name starts just after its matching bracket.
				if (fromStr.StartsWithOrdinal('(')) {
					pos = 1 + fromStr.SearchSqlBalance(2, -1, true, true, TaltatiaConstants.OnlyRightBracketStringArray, TaltatiaConstants.EmptyStringArray, TaltatiaConstants.EmptyStringArray, null, null, true);
				}
				pos = fromStr.SearchSqlBalance(pos, -1, true, true, TaltatiaConstants.StandardRightBracketArrayString, TaltatiaConstants.EmptyStringArray, TaltatiaConstants.EmptyStringArray, null, null, true);
				if (pos <= 0) pos = fromStr.Length + 1;
				string tabName = fromStr.PBLeft( pos - 1).PBRightTrim();
				string rest = fromStr.PBMid(pos).PBLeftTrim();
				// "AS" is dropped only when followed by whitespace (third character checked), so
				// an alias that merely begins with "as" is kept.
				if (rest.StartsWithOrdinalIgnoreCase("AS") && " \t\r\n\u00A0".Contains(rest.PBMid(3, 1))) rest = rest.PBMid(4).PBLeftTrim();
				string tabAlias = "";
				string tabIndex = "";
				bool isNeedChangeTabAlias = false;
				string oldTabName = "";
				// An index hint in brackets or a WITH( hint is kept whole in tabIndex and leaves
				// no alias.
				if (rest.StartsWithOrdinalIgnoreCase("(index") || rest.StartsWithOrdinalIgnoreCase("( index") || rest.StartsWithOrdinalIgnoreCase("with(") || rest.StartsWithOrdinalIgnoreCase("with (")) {
					tabIndex = rest;
					rest = "";
				} else if (rest.StartsWithOrdinal('(')) {
					pos = rest.SearchSqlBalance(2, -1, true, true, TaltatiaConstants.OnlyRightBracketStringArray, TaltatiaConstants.EmptyStringArray, TaltatiaConstants.EmptyStringArray, null, null, true);
					if (pos>0) {
						isNeedChangeTabAlias = true;
						oldTabName = tabName.PBMid(tabName.PBRightPos(".") + 1);
						tabName += rest.PBLeft(pos);
						rest = rest.PBMid( pos + 1).PBLeftTrim();
						if (rest.StartsWithOrdinalIgnoreCase("AS") && " \t\r\n\u00A0".Contains(rest.PBMid(3, 1))) rest = rest.PBMid(4).PBLeftTrim();
					}
				}
				// The alias runs up to the next match in StandardRightBracketArrayString; anything
				// after it is stored as the index part.
				if (!string.IsNullOrEmpty(rest )) {
					pos = rest.SearchSqlBalance(1, -1, true, true, TaltatiaConstants.StandardRightBracketArrayString, TaltatiaConstants.EmptyStringArray, TaltatiaConstants.EmptyStringArray, null, null, true);
					if (pos <= 0) pos = fromStr.Length + 1;
					tabAlias = rest.PBLeft(pos - 1).PBRightTrim();
					tabIndex = rest.PBMid(pos).PBLeftTrim();
				}
				// A name with arguments falls back to its bare name as alias, so later lookups by
				// alias still work.
				if (isNeedChangeTabAlias && string.IsNullOrEmpty(tabAlias)) tabAlias = oldTabName;
				tabLst.Add(tabName);
				aliasLst.Add(tabAlias);
				indexLst.Add(tabIndex);
			}
		}

		/// <summary>
		/// Extracts the table names BASE.
		/// </summary>
		/// <param name="sqlQuery">The SQL query.</param>
		/// <param name="selpos">The selpos.</param>
		/// <param name="tableNames">The table names.</param>
		/// <param name="tableNamesStr">The table names STR.</param>
		private static void extractTableNamesFrom(string sqlQuery, int selpos, ref List<string> tableNames, ref string tableNamesStr)
		{
			List<string> 
				larr_tables = new(), 
				larr_names = new(), 
				larr_aliases=new();
			// Null input leaves the results unchanged.
			if (sqlQuery == null) return;
            // Finds the next bracket-balanced FROM keyword at or after selpos; with none,
            // recursion stops here.
            int pos = sqlQuery.SearchSqlBalance(selpos, -1, false, true, TaltatiaConstants.FromStringArray, TaltatiaConstants.StandardLeftBracketStringArray, TaltatiaConstants.StandardRightBracketStringArray);
			if (pos <= 0) return;
            // The clause ends at the first ConstEndFrom token after FROM, or at the end of the
            // query if there is none.
            int postmp = sqlQuery.SearchSqlBalance(pos, -1, false, true, TaltatiaConstants.ConstEndFrom, TaltatiaConstants.StandardLeftBracketFirstFourEmptyStringArray, TaltatiaConstants.StandardRightBracketFirstFourEmptyStringArray, null, null, true);
			if (postmp <= 0) postmp = sqlQuery.Length + 1;
			// Steps over the four letters of FROM, then trims whitespace at both ends without
			// crossing the clause end.
			pos += 4;
			while (" \t\r\n\u00A0".PBPos( sqlQuery.PBMid( pos, 1)) > 0 && postmp > pos)
			{
				pos++;
			}
			while (" \t\r\n\u00A0".PBPos( sqlQuery.PBMid( postmp - 1, 1)) > 0 && postmp > pos)
			{
				postmp--;
			}
			string 
				sql = sqlQuery.PBMid( pos, postmp - pos).PBLower(),
				sql_str = "";
			int elems = 0;
			// Splits the lowercased clause on commas found by SearchSqlBalance, giving one entry
			// per comma-separated table item.
			while (sql != "")
			{
                postmp = sql.SearchSqlBalance(1, -1, false, true, TaltatiaConstants.CommaStringArray, TaltatiaConstants.EmptyStringArray, TaltatiaConstants.EmptyStringArray, null, null, true);
				if (postmp>0) {
					larr_tables.Add(sql.PBLeft(postmp - 1));
					sql = sql.PBMid( postmp + 1).Trim();
				} else {
					larr_tables.Add( sql);
					sql = "";
				}
				elems++;
			}
			elems=larr_tables.Count;
			string ls_sep = "\t| |\r| |\n| |";
			for (int i = 0; i < elems; i++) {
				larr_tables[i] = larr_tables[i].Substitute( ls_sep, "|");
				larr_tables[i] = larr_tables[i].PBTrim();
				// " AS " is removed so that "t AS x" becomes "t x" and the first word is always
				// the table name.
				larr_tables[i]=larr_tables[i].ReplaceAllCaseInsensitive(" AS ", " ");
                postmp = larr_tables[i].SearchSqlBalance(1, -1, false, true, TaltatiaConstants.JoinStringArray, TaltatiaConstants.EmptyStringArray, TaltatiaConstants.EmptyStringArray);
                // join (inner join)
				if (postmp > 0) {
					string lstmp = larr_tables[i].PBMid(postmp);
					extractTableNamesJoin(lstmp, 1, ref tableNames, ref tableNamesStr);
					sql_str = larr_tables[i].PBLeft( postmp - 1).PBTrim();
				} else {
					sql_str = larr_tables[i];
				}
				// Leading opening brackets are stripped so that a name inside "(t" is still found.
				sql_str = sql_str.TrimStart( TaltatiaConstants.OnlyLeftBracketChars);
				postmp = sql_str.PBPos("select");
				// PBPos yields zero when "select" is absent, so the whole string is kept;
				// otherwise only the text before a nested select is read.
				if (postmp == 0) postmp = sql_str.PBLen() + 1;
				larr_names.Add(sql_str.PBLeft( postmp - 1).PBTrim());
				if (larr_names[i].EndsWithOrdinalIgnoreCase( " WITH"))
					larr_names[i] = larr_names[i].PBLeft( larr_names[i].PBLen() - 5);
				postmp = larr_names[i].PBPos(" ");
                if (postmp > 0)
                {
                    // With a space, the word before it is the table and the rest the alias; a word
                    // containing a comment marker is not added.
                    if (!string.IsNullOrEmpty(larr_names[i].PBLeft( postmp - 1)) && !IsStringContains(larr_names[i].PBLeft( postmp - 1), TaltatiaConstants.StandardSqlCommentStartStringArray) && !IsStringContains(larr_names[i].PBLeft( postmp - 1), TaltatiaConstants.StandardSqlCommentEndStringArray)) addTabName(larr_names[i].PBLeft( postmp - 1), ref tableNames, ref tableNamesStr, false);
                    larr_aliases.Add(larr_names[i].PBMid( postmp + 1));
                }
                else
                {
                    if (!string.IsNullOrEmpty(larr_names[i]) && !IsStringContains(larr_names[i], TaltatiaConstants.StandardSqlCommentStartStringArray) && !IsStringContains(larr_names[i], TaltatiaConstants.StandardSqlCommentEndStringArray)) addTabName(larr_names[i], ref tableNames, ref tableNamesStr, false);
                    int poslast = larr_names[i].PBPos(".");
                    // Without a space, the alias is the text after the first dot, e.g.
                    // "dba.orders" gives alias "orders".
                    larr_aliases.Add(larr_names[i].PBMid( poslast + 1));
                    larr_names[i] = larr_names[i] + " " + larr_aliases[i];
                }
                larr_names[i] = larr_names[i].PBLower();
			}
			// Searches again from just after this FROM keyword, so later FROM keywords in the
			// query, including ones in nested selects, are handled one per call.
			extractTableNamesFrom(sqlQuery, pos, ref tableNames, ref tableNamesStr);
		}

		/// <summary>
		/// Extracts the table names join.
		/// </summary>
		/// <param name="sqlQuery">The SQL query.</param>
		/// <param name="selpos">The selpos.</param>
		/// <param name="tableNames">The table names.</param>
		/// <param name="tableNamesStr">The table names STR.</param>
		private static void extractTableNamesJoin(string sqlQuery, int selpos, ref List<string> tableNames, ref string tableNamesStr)
		{
            List<string>
                larr_tables = new(),
                larr_names = new(),
                larr_aliases = new();
            if (sqlQuery == null) return;
			// Same scheme as extractTableNamesFrom, but keyed on the JoinStringArray keywords and
			// closed by ConstEndJoin.
			int pos = sqlQuery.SearchSqlBalance(selpos, -1, false, true, TaltatiaConstants.JoinStringArray, TaltatiaConstants.StandardLeftBracketStringArray, TaltatiaConstants.StandardRightBracketStringArray);
			if (pos <=0) return;
            int postmp = sqlQuery.SearchSqlBalance(pos, -1, false, true, TaltatiaConstants.ConstEndJoin, TaltatiaConstants.StandardWhiteStringArray, TaltatiaConstants.StandardWhiteStringArray, null, null, true);
			if (postmp <= 0) postmp = sqlQuery.Length + 1;
			// Steps over a four-character keyword before trimming whitespace.
			pos += 4;
			while (" \t\r\n\u00A0".PBPos(sqlQuery.PBMid( pos, 1)) > 0 && postmp> pos)
			{
				pos++;
			}
			while (" \t\r\n\u00A0".PBPos(sqlQuery.PBMid( postmp - 1, 1)) > 0 && postmp > pos)
			{
				postmp--;
			}
			string 
				sql = sqlQuery.PBMid( pos, postmp- pos).PBLower(),
				sql_str= "";
			int elems = 0;
			while (sql != "")
			{
                postmp = sql.SearchSqlBalance(1, -1, false, true, TaltatiaConstants.CommaStringArray, TaltatiaConstants.EmptyStringArray, TaltatiaConstants.EmptyStringArray, null, null, true);
                if (postmp>0)
                {
                    larr_tables.Add(sql.PBLeft(postmp - 1));
                    sql = sql.PBMid( postmp + 1).Trim();
                }
                else
                {
                    larr_tables.Add(sql);
                    sql = "";
                }
				elems++;
			}
			elems = larr_tables.Count;
			string ls_sep = "\t| |\r| |\n| |";
			for (int i = 0; i < elems; i++) {
				larr_tables[i] = larr_tables[i].Substitute(ls_sep, "|");
				larr_tables[i] = larr_tables[i].PBTrim();
                larr_tables[i] = larr_tables[i].ReplaceAllCaseInsensitive(" AS ", " ");
                sql_str = larr_tables[i];
                // Here the name is cut at the first opening bracket rather than at "select".
                postmp = sql_str.PBPos("(");
                if (postmp == 0) postmp = sql_str.PBLen() + 1;
                larr_names.Add(sql_str.PBLeft(postmp - 1).PBTrim());
                if (larr_names[i].EndsWithOrdinalIgnoreCase(" WITH"))
                    larr_names[i] = larr_names[i].PBLeft(larr_names[i].PBLen() - 5);
                postmp = larr_names[i].PBPos(" ");
                if (postmp > 0)
                {
                    if (!string.IsNullOrEmpty(larr_names[i].PBLeft(postmp - 1)) && !IsStringContains(larr_names[i].PBLeft(postmp - 1), TaltatiaConstants.StandardSqlCommentStartStringArray) && !IsStringContains(larr_names[i].PBLeft(postmp - 1), TaltatiaConstants.StandardSqlCommentEndStringArray)) addTabName(larr_names[i].PBLeft(postmp - 1), ref tableNames, ref tableNamesStr, false);
                    larr_aliases.Add(larr_names[i].PBMid(postmp + 1));
                }
                else
                {
                    if (!string.IsNullOrEmpty(larr_names[i]) && !IsStringContains(larr_names[i], TaltatiaConstants.StandardSqlCommentStartStringArray) && !IsStringContains(larr_names[i], TaltatiaConstants.StandardSqlCommentEndStringArray)) addTabName(larr_names[i], ref tableNames, ref tableNamesStr, false);
                    int poslast = larr_names[i].PBPos(".");
                    larr_aliases.Add(larr_names[i].PBMid(poslast + 1));
                    larr_names[i] = larr_names[i] + " " + larr_aliases[i];
                }
                larr_names[i] = larr_names[i].PBLower();
			}
			// Recurses from after this keyword, so each later JOIN in the text adds its own table.
			extractTableNamesJoin(sqlQuery, pos, ref tableNames, ref tableNamesStr);
		}

		/// <summary>
		/// Extracts one table name.
		/// </summary>
		/// <param name="sqlQuery">The SQL query.</param>
		/// <param name="selpos">The selpos.</param>
		/// <param name="tableNames">The table names.</param>
		/// <param name="tableNamesStr">The table names STR.</param>
		private static void extractOneTableName(string sqlQuery, int selpos, ref List<string> tableNames, ref string tableNamesStr)
		{
			// Only a table written with the "dba." prefix (any case) is seen; the first one at or
			// after selpos is taken, and without it nothing is added.
			int pos = sqlQuery.PBPos("dba.", selpos, StringComparison.OrdinalIgnoreCase);
			if (pos > 0)
			{
				int postab, posend;
				postab = sqlQuery.Length;
				pos = pos + 4;
				posend = pos;
				while (posend <= postab && " \t\r\n\u00A0(/".PBPos(sqlQuery.PBMid( posend, 1)) == 0) posend++;
				if (posend > 0)
				{
					 string tabname = sqlQuery.PBMid( pos, posend - pos).ToLowerInvariant();
					addTabName(tabname, ref tableNames, ref tableNamesStr, false);
				}
			}
		}

		/// <summary>
		/// Extracts the table names delete.
		/// </summary>
		/// <param name="sqlQuery">The SQL query.</param>
		/// <param name="selpos">The selpos.</param>
		/// <param name="tableNames">The table names.</param>
		/// <param name="tableNamesStr">The table names STR.</param>
		private static void extractTableNamesDelete(string sqlQuery, int selpos, ref List<string> tableNames, ref string tableNamesStr)
		{
			// A DELETE reads just one prefixed name through extractOneTableName.
			extractOneTableName(sqlQuery, selpos, ref tableNames, ref tableNamesStr);
		}

		/// <summary>
		/// Extracts the table names insert.
		/// </summary>
		/// <param name="sqlQuery">The SQL query.</param>
		/// <param name="selpos">The selpos.</param>
		/// <param name="tableNames">The table names.</param>
		/// <param name="tableNamesStr">The table names STR.</param>
		private static void extractTableNamesInsert(string sqlQuery, int selpos, ref List<string> tableNames, ref string tableNamesStr)
		{
			// An INSERT reads its single target name the same way.
			extractOneTableName(sqlQuery, selpos, ref tableNames, ref tableNamesStr);
		}

		/// <summary>
		/// Extracts the table names update.
		/// </summary>
		/// <param name="sqlQuery">The SQL query.</param>
		/// <param name="selpos">The selpos.</param>
		/// <param name="tableNames">The table names.</param>
		/// <param name="tableNamesStr">The table names STR.</param>
		private static void extractTableNamesUpdate(string sqlQuery, int selpos, ref List<string> tableNames, ref string tableNamesStr)
		{
			// An UPDATE reads its single target name the same way.
			extractOneTableName(sqlQuery, selpos, ref tableNames, ref tableNamesStr);
		}
		#region Add Names
        /// <summary>
        /// Adds a new table name into list of names.
        /// </summary>
        /// <param name="tab">Table name to exctract.</param>
        /// <param name="tableNames">List of table names found in query.</param>
        /// <param name="tableNamesStr">Table names found in query at one string.</param>
        /// <param name="force">Should check names from tableNamesStr (if false) or tableNames (if true) for duplicates</param>
        private static void addTabName(string tab, ref List<string> tableNames, ref string tableNamesStr, bool force) {
			// Lowercasing first makes both duplicate checks case-insensitive.
			tab = tab.ToLowerInvariant();
			// Without force, the comma-wrapped string is the filter. Example: tableNamesStr ",a,"
			// and tab "B" becomes "b", is not found, and the string becomes ",a,b,".
			if (!force && tableNamesStr != null && tableNamesStr.IndexOfOrdinal("," + tab + ",") >= 0) return;
			if (tableNames == null) tableNames = new List<string>(); //чтобы не было warning
			// With force the list is checked instead, so names only present in the seeded string
			// are still added.
			if (force && tableNames.Contains(tab)) return;
			// A null string starts as "," so the first name gives ",name,", which the ",tab,"
			// search matches.
			if (tableNamesStr == null) tableNamesStr = ","; //чтобы не было warning
			tableNames.Add(tab);
			tableNamesStr = tableNamesStr + tab + ",";
		}
		#endregion

		/// <summary>
		/// Extracts the table names from syntax.
		/// </summary>
		/// <param name="syntax">The syntax.</param>
		/// <param name="tableNamesStr">The table names STR.</param>
		/// <param name="onlyUncache">if set to <c>true</c> [only uncache].</param>
		/// <param name="tableNames">The table names.</param>
		/// <returns>List of tables.</returns>
		public static List<string> ExtractTableNamesFromSyntax(string syntax, ref string tableNamesStr, bool onlyUncache, List<string> tableNames = null) {
			int nextpos = 0;
			if (syntax == null) return tableNames;
			// A null string is seeded with fixed names, so non-forced calls treat them as already
			// found and never add them to the list.
			if (tableNamesStr == null) tableNamesStr = ",srvr_msg,conn_info,menu_system,sd_tables,sd_columns,sd_indexes,sd_relations,sd_tables_add_sdtag,";
			// With onlyUncache set, only the UNCACHE comments are read. SELECT statements are
			// never dispatched from here.
			if (!onlyUncache)
			{
				// Each keyword hit is handled in turn; searching again from nextpos + 1 moves past
				// the last hit, and nextpos is reset before the next keyword's pass.
				while ((nextpos = syntax.SearchSqlBalance(nextpos + 1, -1, false, true, TaltatiaConstants.DeleteStringArray, TaltatiaConstants.StandardWhiteStringArray, TaltatiaConstants.StandardWhiteStringArray )) > 0) {
					ExtractTableNames(syntax, nextpos, SqlQueryType.delete, ref tableNames, ref tableNamesStr);
				}
				nextpos = 0;
				while ((nextpos = syntax.SearchSqlBalance(nextpos + 1, -1, false, true, TaltatiaConstants.UpdateStringArray, TaltatiaConstants.StandardWhiteStringArray, TaltatiaConstants.StandardWhiteStringArray)) > 0) {
					ExtractTableNames(syntax, nextpos, SqlQueryType.update, ref tableNames, ref tableNamesStr);
				}
				nextpos = 0;
				while ((nextpos = syntax.SearchSqlBalance(nextpos + 1, -1, false, true, TaltatiaConstants.InsertStringArray, TaltatiaConstants.StandardWhiteStringArray, TaltatiaConstants.StandardWhiteStringArray)) > 0) {
					ExtractTableNames(syntax, nextpos, SqlQueryType.insert, ref tableNames, ref tableNamesStr);
				}
			}
			nextpos = 0;
			while ((nextpos = syntax.PBPos("/*UNCACHE=", nextpos + 1)) > 0) {
				nextpos += 10;
				int nextpos1 = syntax.PBPos("*/", nextpos);
				// An unclosed UNCACHE comment stops the scan.
				if (nextpos1 <= 0) break;
				string[] larr = syntax.PBMid( nextpos, nextpos1 - nextpos).Split( ',', StringSplitOptions.RemoveEmptyEntries);
				for (int i = 0; i < larr.Length; i++) {
					// Forced adds skip the string check, so UNCACHE names bypass the seeded list
					// but are not repeated in the result list.
					addTabName(larr[i].PBTrim(), ref tableNames, ref tableNamesStr, true);
				}
				nextpos = nextpos1;
			}
			// Returns the list passed in, possibly extended, or a new one; null when nothing was
			// added and none was given.
			return tableNames;
		}
		#region Nested type: SqlQueryType

		/// <summary>
		/// Cases of SQL query
		/// </summary>
		public enum SqlQueryType
		{
			/// <summary>
			/// The select SQL query
			/// </summary>
			select,

			/// <summary>
			/// The update SQL query
			/// </summary>
			update,

			/// <summary>
			/// The delete SQL query
			/// </summary>
			delete,

			/// <summary>
			/// The insert SQL query
			/// </summary>
			insert
		}
		#endregion
	}
}

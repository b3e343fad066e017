/*
 * Rewrites SQL text into SQL Server T-SQL by passing it through an ordered chain of 71 rewrite
 * rules. getTranslationItems builds the chain. Each entry pairs an action, either a
 * TaltatiaRegular pattern rewrite or a find|replace list from Substitute, with filters that decide
 * whether it runs. TranslateAll feeds the text through the entries one after another, so each
 * entry sees the output of the ones before it. The druh argument switches the D and E rule groups
 * on. Rule arrays are kept in a concurrent pool and reused, so a call never shares its array with
 * another running call.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace SyviRo.Utils
{
	///<summary>Prelozi retezec v 'sql' na platforme do 'sql' na MS SQL serveru.</summary>
	public class TranslateItem
	{
		///<summary>Vrati pole 'TranslateItem'.</summary>
		private static TranslateItem[] getTranslationItems()
		{
			// Order matters: several entries write @-spelled placeholders that entry 12 or 48
			// later turns back into keywords, and expansions from entries 12 and 19 contain
			// GetConnectionFlag(), which entry 20 expands further down the chain.
			TranslateItem[] result = new TranslateItem[71];

			// Adds local fast_forward to a cursor declaration. The result is spelled decl@re so it
			// no longer matches this pattern, and entry 12 turns decl@re back into declare.
			result[0] = new TranslateItem() { tran_x = true, tran_action = new TaltatiaRegular("declare~([a-z0-9_]+)([ \\t\\r\\n]+)([^\\r\\n]*)cursor(.*)([ \\t\\r\\n])for", "decl@re \\0 cursor local fast_forward for"), tran_in = "cursor".Split(',', StringSplitOptions.RemoveEmptyEntries) };

			// Drops the with hold clause from open, keeping open and the cursor name from the
			// first group.
			result[1] = new TranslateItem() { tran_x = true, tran_action = new TaltatiaRegular("open~([a-z0-9_]+)([ \\t]+)with~hold", "open \\0"), tran_in = "hold".Split(',', StringSplitOptions.RemoveEmptyEntries) };

			// Replaces a #TRIGGER_COMMIT; line with a begin...end block that calls
			// dba.process_requests, commits or rolls back depending on @@error, and opens a new
			// transaction. \1, the captured spaces and tabs, indents every emitted line like the
			// original; \0, \2 and \3 keep the preceding break, the rest of the line and its
			// break.
			result[2] = new TranslateItem()
			{
				tran_x = true,
				tran_action = new TaltatiaRegular
				(
					"([\\r\\n])([ \\t]*)#TRIGGER_COMMIT;(.*)([\\r\\n])",
					"\\0\\1begin\\r\\n\\1\\texecute dba.process_requests @@spid,20,0\\r\\n\\1\\tif @@error <> 0 rollback else commit\\r\\n\\1\\tbegin tran\\r\\n\\1end\\2\\3"
				),
				tran_in = "#TRIGGER_COMMIT".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};
			// Removes a whole setuser line and keeps only its line break, \1 being the second
			// group. A setuser with no break after it is not matched here; entry 12 then removes
			// the bare word.
			result[3] = new TranslateItem() { tran_x = true, tran_action = new TaltatiaRegular("setuser (.*)([\\r\\n])", "\\1"), tran_in = "setuser".Split(',', StringSplitOptions.RemoveEmptyEntries) };

			// In a create table for a # temp table, adds collate database_default after a
			// varchar(n) column and writes varch@r so the column no longer matches these patterns.
			// Entry 12's ch@r to char pair restores varchar, because it replaces inside the word.
			result[4] = new TranslateItem()
			{
				tran_x = true,
				tran_action = new TaltatiaRegular
				(
					"(create~table~#.+\\(.+[ \\r\\n\\t])varchar(\\(.+\\))",
					"\\0varch@r\\1 collate database_default"
				),
				tran_in = "CREATE,TABLE,#,VARCHAR".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};
			// Same for char(n) columns, written ch@r and restored by entry 12.
			result[5] = new TranslateItem()
			{
				tran_x = true,
				tran_action = new TaltatiaRegular
				(
					"(create~table~#.+\\(.+[ \\r\\n\\t])char(\\(.+\\))",
					"\\0ch@r\\1 collate database_default"
				),
				tran_in = "CREATE,TABLE,#,CHAR".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};
			// Turns a text column of a # temp table into varch@r(max) collate database_default,
			// putting back what followed the type through \1.
			result[6] = new TranslateItem()
			{
				tran_x = true,
				tran_action = new TaltatiaRegular
				(
					"(create~table~#.+\\(.+[^, \\r\\n\\t][ \\r\\n\\t]+)text([ \\r\\n\\t,]+[^vct])",
					"\\0varch@r(max) collate database_default\\1"
				),
				tran_in = "CREATE,TABLE,#,TEXT".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};
			// Same for ntext, giving nvarch@r(max); the ch@r pair in entry 12 also restores
			// nvarchar.
			result[7] = new TranslateItem()
			{
				tran_x = true,
				tran_action = new TaltatiaRegular
				(
					"(create~table~#.+\\(.+[^, \\r\\n\\t][ \\r\\n\\t]+)ntext([ \\r\\n\\t,]+[^vct])",
					"\\0nvarch@r(max) collate database_default\\1"
				),
				tran_in = "CREATE,TABLE,#,NTEXT".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};

			result[8] = new TranslateItem()
			{
				tran_x = true,
				tran_action = new TaltatiaRegular
				(
					"dateadd`\\((.+),(.+), convert\\(datetime/\\*BY\\*/,(.+)\\)\\)",
					"d@teadd(\\0,\\1, convert(datetime/*BY*/,\\2))"
				),
				tran_in = "dateadd".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};
			result[9] = new TranslateItem()
			{
				tran_x = true,
				tran_action = new TaltatiaRegular
				(
					"dateadd`\\((.+),(.+),(.+)\\)",
					"d@teadd(\\0,\\1, convert(datetime/*BY*/,\\2))"
				),
				tran_in = "dateadd".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};
			// For a convert using time style 8, 14, 24, 108 or 114 whose value is already wrapped,
			// only respells it c@nvert so entry 11 leaves it alone.
			result[10] = new TranslateItem()
			{
				tran_x = true,
				tran_action = new TaltatiaRegular
				(
					"convert`\\((.+), convert\\(datetime/\\*BY\\*/,(.+)\\),`(8|14|24|108|114)`\\)",
					"c@nvert(\\0, convert(datetime/*BY*/,\\1), \\2)"
				),
				tran_in = "convert".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};
			result[11] = new TranslateItem()
			{
				tran_x = true,
				tran_action = new TaltatiaRegular
				(
					"convert`\\((.+),(.+),`(8|14|24|108|114)`\\)",
					"c@nvert(\\0, convert(datetime/*BY*/,\\1), \\2)"
				),
				tran_in = "convert".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};

			// Plain text substitution pairs, written as find|replace. This list also turns the
			// placeholder spellings from earlier rules back into real keywords. It maps isolation
			// levels 0 to 3 to their SQL Server names, and it wraps print so that it runs only
			// when the same condition that syviro() expands to is true.
			result[12] = new TranslateItem()
			{
				tran_x = true,
				tran_action = ("d@teadd|dateadd|c@nvert|convert|ch@r|char|"
							+ "#TRIGGER_ROLLBACK;|rollback|#TRIGGER_TRANCNT;|0|setuser||"
							+ "sp_showplan|-- sp_showplan|exec sp_showplan|-- exec sp_showplan|"
							+ "decl@re|declare|char_length(|len(|char_length (|len(|length(|len(|length (|len(|datalength(|datalength(|datalength (|datalength(|"
							+ "@@sqlstatus|@@fetch_status|"
							+ "set transaction isolation level 0|set transaction isolation level read uncommitted|"
							+ "set transaction isolation level 1|set transaction isolation level read committed|"
							+ "set transaction isolation level 2|set transaction isolation level repeatable read|"
							+ "set transaction isolation level 3|set transaction isolation level serializable|"
							+ "set tran isolation level read uncommitted|set transaction isolation level read uncommitted|"
							+ "set tran isolation level read committed|set transaction isolation level read committed|"
							+ "set tran isolation level repeatable read|set transaction isolation level repeatable read|"
							+ "set tran isolation level serializable|set transaction isolation level serializable|"
							+ "set tran isolation level 0|set transaction isolation level read uncommitted|"
							+ "set tran isolation level 1|set transaction isolation level read committed|"
							+ "set tran isolation level 2|set transaction isolation level repeatable read|"
							+ "set tran isolation level 3|set transaction isolation level serializable|"
							+ "set self_recursion on||"
							+ "set self_recursion off||"
							+ " print | if ((app_name() like 'TALTATIA%' or app_name()='Microsoft SQL Server') and CharIndex('#NOKARAT;',GetConnectionFlag())<=0) set noexec off else print |"
							+ "\\tprint |\\tif ((app_name() like 'TALTATIA%' or app_name()='Microsoft SQL Server') and CharIndex('#NOKARAT;',GetConnectionFlag())<=0) set noexec off else print |"
							+ "\\rprint |\\rif ((app_name() like 'TALTATIA%' or app_name()='Microsoft SQL Server') and CharIndex('#NOKARAT;',GetConnectionFlag())<=0) set noexec off else print |"
							+ "\\nprint |\\nif ((app_name() like 'TALTATIA%' or app_name()='Microsoft SQL Server') and CharIndex('#NOKARAT;',GetConnectionFlag())<=0) set noexec off else print |"
							+ "deallocate cursor|deallocate|deallocate cursor|deallocate|"
							+ "str_replace(|replace(|coalesce(|isnull(|coalesce (|isnull(|current timestamp|getdate()|"
							+ "current datetime|getdate()|current date|getdate()|current user|user|getnewguid()|"
							+ "convert(char(36),upper(newid()))|@@identity|scope_identity()|"
							+ "convert(text|convert(varchar(max)|convert(ntext|convert(nvarchar(max)|"
							+ "text/*BY*/|varchar(max)/*BY*/|ntext/*BY*/|nvarchar(max)/*BY*/|"
							+ "#TALTATIA_USER|convert(char(7)/*BY*/, user)|").Substitute("+|")
			};
			// Folds char(n) and nchar(n) concatenations into the neighbouring string literal,
			// writing the character itself and doubling a quote. For example, 'it'+char(39)+'s'
			// becomes 'it''s', and char(39)+'x' becomes '''x'.
			result[13] = new TranslateItem()
			{
				tran_x = true,
				tran_action = ("'+char(39)+'|''|'+char(34)+'|\"|'+char(37)+'|%|'+char(33)+'|!|"
							+ "'+char(36)+'|$|'+char(64)+'|@|'+char(58)+'|:|'+char(61)+'|=|"
							+ "'+char(59)+'|;|'+char(92)+'|\\|"
							+ "'+char(39)|'''|'+char(34)|\"'|'+char(37)|%'|'+char(33)|!'|"
							+ "'+char(36)|$'|'+char(64)|@'|'+char(58)|:'|'+char(61)|='|"
							+ "'+char(59)|;'|'+char(92)|\\'|"
							+ "char(39)+'|'''|char(34)+'|'\"|"
							+ "char(37)+'|'%|char(33)+'|'!|char(36)+'|'$|char(64)+'|'@|"
							+ "char(58)+'|':|char(61)+'|'=|char(59)+'|';|char(92)+'|'\\|"
							+ "char(39)+|''''+|char(34)+|'\"'+|char(37)+|'%'+|char(33)+|'!'+|"
							+ "char(36)+|'$'+|char(64)+|'@'+|char(58)+|':'+|"
							+ "char(61)+|'='+|char(59)+|';'+|"
							+ "char(92)+|'\\'+|"
							+ "'+nchar(39)+N'|''|'+nchar(34)+N'|\"|'+nchar(37)+N'|%|"
							+ "'+nchar(33)+N'|!|'+nchar(36)+N'|$|'+nchar(64)+N'|@|"
							+ "'+nchar(58)+N'|:|'+nchar(61)+N'|=|"
							+ "'+nchar(59)+N'|;|'+nchar(92)+N'|\\|"
							+ "'+nchar(39)|'''|'+nchar(34)|\"'|'+nchar(37)|%'|'+nchar(33)|!'|"
							+ "'+nchar(36)|$'|'+nchar(64)|@'|'+nchar(58)|:'|'+nchar(61)|='|"
							+ "'+nchar(59)|;'|'+nchar(92)|\\'|"
							+ "nchar(39)+N'|N'''|nchar(34)+N'|N'\"|nchar(37)+N'|N'%|"
							+ "nchar(33)+N'|N'!|nchar(36)+N'|N'$|nchar(64)+N'|N'@|nchar(58)+N'|N':|"
							+ "nchar(61)+N'|N'=|nchar(59)+N'|N';|nchar(92)+N'|N'\\|"
							+ "nchar(39)+|N''''+|nchar(34)+|N'\"'+|nchar(37)+|N'%'+|nchar(33)+|N'!'+|"
							+ "nchar(36)+|N'$'+|nchar(64)+|N'@'+|nchar(58)+|N':'+|"
							+ "nchar(61)+|N'='+|nchar(59)+|N';'+|nchar(92)+|N'\\'+|").Substitute("*|")
			};
			// Removes '+' so adjacent literals merge: 'ab'+'cd' becomes 'abcd'. This also joins
			// the literals left split by entry 13.
			result[14] = new TranslateItem() { tran_x = true, tran_action = "'+'||".Substitute("*|") };
			result[15] = new TranslateItem()
			{
				tran_x = true,
				tran_action = ("Replace(/*spec-char*/||/*spec-char*/, '-*ch39*-', char(39))||"
							+ "/*spec-char*/, '-*ch34*-', char(34))||"
							+ "/*spec-char*/, '-*ch37*-', char(37))||"
							+ "/*spec-char*/, '-*ch33*-', char(33))||"
							+ "/*spec-char*/, '-*ch36*-', char(36))||"
							+ "/*spec-char*/, '-*ch64*-', char(64))||"
							+ "/*spec-char*/, '-*ch58*-', char(58))||"
							+ "/*spec-char*/, '-*ch61*-', char(61))||"
							+ "/*spec-char*/, '-*ch59*-', char(59))||"
							+ "/*spec-char*/, '-*ch92*-', char(92))||"

							+ "-*ch39*-|''|"
							+ "-*ch34*-|\"|"
							+ "-*ch37*-|%|"
							+ "-*ch33*-|!|"
							+ "-*ch36*-|$|"
							+ "-*ch64*-|@|"
							+ "-*ch58*-|:|"
							+ "-*ch61*-|=|"
							+ "-*ch59*-|;|"
							+ "-*ch92*-|\\|").Substitute("|")
			};

			// print_now(x) becomes a severity 0 raiserror with nowait, which SQL Server sends to
			// the client at once instead of buffering it like print.
			result[16] = new TranslateItem()
			{
				tran_x = true,
				tran_action = new TaltatiaRegular
				(
					"print_now`\\((.+)\\)",
					"raiserror('%s', 0, 1, \\0) with nowait"
				),
				tran_in = "print_now".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};
			// Turns a two-argument coalesce into isnull. Entry 12 already rewrote coalesce( and
			// coalesce ( to isnull(, so this only matters for spellings those pairs did not
			// rewrite.
			result[17] = new TranslateItem()
			{
				tran_x = true,
				tran_action = new TaltatiaRegular
				(
					"coalesce`\\((.+),(.+)\\)",
					"isnull(\\0,\\1)"
				),
				tran_in = "coalesce".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};
			// Nests a three-argument isnull, such as the one entry 12 makes from a three-argument
			// coalesce: coalesce(a,b,c) becomes isnull(a,b,c) and then isnull(a,isnull(b,c)).
			result[18] = new TranslateItem()
			{
				tran_x = true,
				tran_action = new TaltatiaRegular
				(
					"isnull`\\((.+),(.+),(.+)\\)",
					"isnull(\\0,isnull(\\1,\\2))"
				),
				tran_in = "isnull".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};
			// Expands platform macros: size constants such as #MAXVARCHAR, the #CDX_BEGIN and
			// #CDX_END index hints, #aincr identity columns, and #SETS; into a block of session
			// set statements. syviro() expands to a test on app_name() and on the #NOKARAT; flag
			// being absent; its GetConnectionFlag() call is expanded by entry 20, which runs
			// later.
			result[19] = new TranslateItem()
			{
				tran_x = true,
				tran_action = ("'true'|'true '|'TRUE'|'TRUE '|'True'|'True '|"
							+ "#CDX_BEGIN|with(index(|"
							+ "#CDX_END|))|"
							+ "#MAXVARCHAR|varchar(8000)|#NMAXVARCHAR|nvarchar(4000)|"
							+ "#MAXSTRLEN|8000|#NMAXSTRLEN|4000|"
							+ "#maxvarchar|varchar(8000)|#nmaxvarchar|varchar(4000)|"
							+ "#maxstrlen|8000|#nmaxstrlen|4000|"
							+ "#VARCHARMAX|varchar(max)|#NVARCHARMAX|nvarchar(max)|"
							+ "#varcharmax|varchar(max)|#nvarcharmax|nvarchar(max)|"
							+ "#STRMAXLEN|2147483647|#NSTRMAXLEN|2147483647|"
							+ "#strmaxlen|2147483647|#nstrmaxlen|2147483647|"
							+ "syviro()|((app_name() like 'TALTATIA%' or app_name()='Microsoft SQL Server') and CharIndex('#NOKARAT;',GetConnectionFlag())<=0)|"
							+ "#aincr|numeric(16) identity(1,1)|"
							+ "#SETS;|set noexec off<char(13)><char(10)>"
							+ "set ansi_defaults off<char(13)><char(10)>"
							+ "set ansi_nulls off<char(13)><char(10)>"
							+ "set ansi_null_dflt_on off<char(13)><char(10)>"
							+ "set ansi_padding off<char(13)><char(10)>"
							+ "set ansi_warnings off<char(13)><char(10)>"
							+ "set cursor_close_on_commit off<char(13)><char(10)>"
							+ "set implicit_transactions off<char(13)><char(10)>"
							+ "set forceplan off<char(13)><char(10)>"
							+ "set nocount off<char(13)><char(10)>"
							+ "set rowcount 0<char(13)><char(10)>"
							+ "set datefirst 7<char(13)><char(10)>"
							+ "set dateformat ymd<char(13)><char(10)>"
							+ "set quoted_identifier on<char(13)><char(10)>"
							+ "set arithabort on<char(13)><char(10)>"
							+ "set concat_null_yields_null off<char(13)><char(10)>"
							+ "set xact_abort off<char(13)><char(10)>"
							+ "set textsize 2147483647<char(13)><char(10)>"
							+ "set language us_english<char(13)><char(10)>"
							+ "set transaction isolation level read uncommitted<char(13)><char(10)>"
							+ "set lock_timeout 120000<char(13)><char(10)>|").Substitute("|")
			};
			// GetConnectionFlag() becomes an expression that reads the session's context_info as
			// varchar with binary collation, strips char(0) bytes, trims, and gives '' when
			// context_info is null. Flags such as #NOKARAT; are substrings of that text.
			result[20] = new TranslateItem()
			{
				tran_x = true,
				tran_action = new TaltatiaRegular
				(
					"GetConnectionFlag`\\(`\\)",
					("coalesce(rtrim(replace(convert(varchar(255),context_info(),0) COLLATE Latin1_General_BIN,"
					+ "char(0),rtrim(''))),'')")
				),
				tran_in = "GetConnectionFlag".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};
			// SetConnectionFlag(x) reads the flags the same way, removes existing occurrences of
			// x, puts x in front and stores the result back in context_info through @ctx_bin, so
			// setting a flag twice still leaves one copy.
			result[21] = new TranslateItem()
			{
				tran_x = true,
				tran_action = new TaltatiaRegular
				(
					"SetConnectionFlag`\\((.+)\\)",
					("declare @ctx_nfo varchar(255), @ctx_bin varbinary(128)\\r\\n"
						+ " select @ctx_nfo = coalesce(rtrim(replace(convert(varchar(255),context_info(),0) COLLATE Latin1_General_BIN,char(0),rtrim(''))),'')\\r\\n"
						+ " select @ctx_nfo = \\0+coalesce(replace(@ctx_nfo,\\0,rtrim('')),'')\\r\\n"
						+ " select @ctx_bin = convert(varbinary(128),@ctx_nfo,0)\\r\\n"
						+ " set context_info @ctx_bin")
				),
				tran_in = "SetConnectionFlag".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};

			// RemoveConnectionFlag(x) stores the flags back with every occurrence of x replaced by
			// an empty string.
			result[22] = new TranslateItem()
			{
				tran_x = true,
				tran_action = new TaltatiaRegular
				(
					"RemoveConnectionFlag`\\((.+)\\)",
					("declare @ctx_nfo varchar(255), @ctx_bin varbinary(128)\\r\\n"
						+ " select @ctx_nfo = coalesce(rtrim(replace(convert(varchar(255),context_info(),0) COLLATE Latin1_General_BIN,char(0),rtrim(''))),'')\\r\\n"
						+ " select @ctx_nfo = coalesce(replace(@ctx_nfo,\\0,rtrim('')),'')\\r\\n"
						+ " select @ctx_bin = convert(varbinary(128),@ctx_nfo,0)\\r\\n"
						+ " set context_info @ctx_bin")
				),
				tran_in = "RemoveConnectionFlag".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};
			// Entries with tran_e run only when druh contains E. A three-argument ifnull(a,b,c)
			// gives b when a is null and c otherwise.
			result[23] = new TranslateItem()
			{
				tran_e = true,
				tran_action = new TaltatiaRegular
				(
					"ifnull`\\((.+),(.+),(.+)\\)",
					"case when \\0 is null then \\1 else \\2 end"
				),
				tran_in = "ifnull".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};
			// exists(select 1 becomes 1 in(select 1. Only the opening is rewritten, so the
			// original closing parenthesis now ends the in list.
			result[24] = new TranslateItem()
			{
				tran_e = true,
				tran_action = new TaltatiaRegular
				(
					"exists`\\(select~1",
					"1 in(select 1"
				),
				tran_in = "exists".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};
			// Drops from dummy, leaving a select of constants with no from clause.
			result[25] = new TranslateItem()
			{
				tran_e = true,
				tran_action = new TaltatiaRegular
				(
					"from~dummy",
					""
				),
				tran_in = "dummy".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};
			// Same for from sys.dummy.
			result[26] = new TranslateItem()
			{
				tran_e = true,
				tran_action = new TaltatiaRegular
				(
					"from~sys.dummy",
					""
				),
				tran_in = "sys.dummy".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};

			result[27] = new TranslateItem()
			{
				tran_e = true,
				tran_action = new TaltatiaRegular
				(
					"~(where|and|or|not|having|\\()+(`)\\((.*),`[0-9]+`\\)",
					" \\0\\1(\\2)"
				),
				tran_in = "where,having".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};

			// cast(x as t) becomes convert(t,x), with the two groups swapped.
			result[28] = new TranslateItem()
			{
				tran_e = true,
				tran_action = new TaltatiaRegular
				(
					"cast\\((.+)~as~(.+)\\)",
					"convert(\\1,\\0)"
				),
				tran_in = "cast(".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};
			// date( after any character other than t, p or s becomes convert(datetime, and keeps
			// that character through \0. The exclusion leaves getdate( untouched.
			result[29] = new TranslateItem()
			{
				tran_e = true,
				tran_action = new TaltatiaRegular
				(
					"([^tps])date\\(",
					"\\0convert(datetime,"
				),
				tran_in = "date(".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};
			// Same rewrite for datetime(.
			result[30] = new TranslateItem()
			{
				tran_e = true,
				tran_action = new TaltatiaRegular
				(
					"([^tps])datetime\\(",
					"\\0convert(datetime,"
				),
				tran_in = "datetime(".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};
			// year(x) becomes datepart(year,x) only when the character before year is not a letter
			// or underscore, so a name ending in year is left alone. Runs in D or E mode.
			result[31] = new TranslateItem()
			{
				tran_e = true,
				tran_d = true,
				tran_action = new TaltatiaRegular
				(
					"([^a-z_])year\\((.+)\\)",
					"\\0datepart(year,\\1)"
				),
				tran_in = "year(".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};
			// Same for month(x).
			result[32] = new TranslateItem()
			{
				tran_e = true,
				tran_d = true,
				tran_action = new TaltatiaRegular
				(
					"([^a-z_])month\\((.+)\\)",
					"\\0datepart(month,\\1)"
				),
				tran_in = "month(".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};
			// Same for day(x).
			result[33] = new TranslateItem()
			{
				tran_e = true,
				tran_d = true,
				tran_action = new TaltatiaRegular
				(
					"([^a-z_])day\\((.+)\\)",
					"\\0datepart(day,\\1)"
				),
				tran_in = "day(".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};

			// locate(a,b) becomes charindex(b,a), with the arguments swapped.
			result[34] = new TranslateItem()
			{
				tran_e = true,
				tran_action = new TaltatiaRegular
				(
					"locate\\((.+),(.+)\\)",
					"charindex(\\1,\\0)"
				),
				tran_in = "locate(".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};

			result[35] = new TranslateItem()
			{
				tran_e = true,
				tran_action = new TaltatiaRegular
				(
					"([^a-z_])string\\((.+),(.+)\\)",
					"\\0rtrim(convert(varchar(255)/*BY*/,\\1))+string(\\2)"
				),
				tran_in = "string(".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};

			result[36] = new TranslateItem()
			{
				tran_x = true,
				tran_action = new TaltatiaRegular
				(
					"([^a-z_])string\\((.+)\\)",
					"\\0rtrim(convert(varchar(255)/*BY*/,\\1))"
				),
				tran_in = "string(".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};

			// truncate(x,0) becomes floor(x).
			result[37] = new TranslateItem()
			{
				tran_e = true,
				tran_action = new TaltatiaRegular
				(
					"truncate\\((.+),`0`\\)",
					"floor(\\0)"
				),
				tran_in = "truncate".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};
			// For n digits, multiplies by 10^n, floors and divides back: truncate(12.345,2) gives
			// floor(1234.5)/100 = 12.34.
			result[38] = new TranslateItem()
			{
				tran_e = true,
				tran_action = new TaltatiaRegular
				(
					"truncate\\((.+),`([0-9]+)`\\)",
					"floor(\\0*power(10,\\1))/power(10,\\1)"
				),
				tran_in = "truncate".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};
			// A negative digit count truncates left of the point: truncate(1234,-2) gives
			// floor(1234/100)*100 = 1200.
			result[39] = new TranslateItem()
			{
				tran_e = true,
				tran_action = new TaltatiaRegular
				(
					"truncate\\((.+),`\\-([0-9]+)`\\)",
					"floor(\\0/power(10,\\1))*power(10,\\1)"
				),
				tran_in = "truncate".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};

			// trim(x) becomes ltrim(rtrim(x)). The [^lr] guard skips existing ltrim( and rtrim(,
			// including the ones this entry writes.
			result[40] = new TranslateItem()
			{
				tran_e = true,
				tran_d = true,
				tran_action = new TaltatiaRegular
				(
					"([^lr])trim\\((.+)\\)",
					"\\0ltrim(rtrim(\\1))"
				),
				tran_in = "trim".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};

			// ymd(2024,3,5) adds 123 years, 2 months and 4 days to 1901-01-01. The years are added
			// first, then the months, then the days.
			result[41] = new TranslateItem()
			{
				tran_e = true,
				tran_d = true,
				tran_action = new TaltatiaRegular
				(
					"ymd\\((.+),(.+),(.+)\\)",
					"dateadd(day,(\\2)-1,dateadd(month,(\\1)-1,dateadd(year,(\\0)-1901,convert(datetime,'1901-01-01'))))"
				),
				tran_in = "ymd(".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};

			// An inline if ... endif after white space, an operator, a comma or an opening
			// parenthesis becomes case when .... Entry 48 later turns endif into end, so if a then
			// b else c endif ends as case when a then b else c end.
			result[42] = new TranslateItem()
			{
				tran_e = true,
				tran_action = new TaltatiaRegular
				(
					"([ \\r\\n\\t\\(<=>\\+\\-\\*/,])if([ \\r\\n\\t\\(].+endif)",
					"\\0case when\\1"
				),
				tran_in = "endif".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};
			// Same rewrite when if follows a keyword such as select, where, then or group by. The
			// keyword and the separator are kept through \0 and \2, because group~by is the nested
			// group \1.
			result[43] = new TranslateItem()
			{
				tran_e = true,
				tran_action = new TaltatiaRegular
				(
					"(select|where|and|or|not|else|then|between|(group~by)|mod|like)(~)if([ \\r\\n\\t\\(].+endif)",
					"\\0\\2case when\\3"
				),
				tran_in = "endif".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};

			// The type name time becomes datetime when it stands alone, unless the text contains
			// zone anywhere.
			result[44] = new TranslateItem()
			{
				tran_e = true,
				tran_action = new TaltatiaRegular
				(
					"([^_,a-z])time([ \\t\\r\\n,])",
					"\\0datetime\\1"
				),
				tran_in = "time".Split(',', StringSplitOptions.RemoveEmptyEntries),
				tran_not_in = "zone".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};
			// Likewise date becomes datetime unless the text contains without time.
			result[45] = new TranslateItem()
			{
				tran_e = true,
				tran_action = new TaltatiaRegular
				(
					"([^_,a-z])date([ \\t\\r\\n,])",
					"\\0datetime\\1"
				),
				tran_in = "date".Split(',', StringSplitOptions.RemoveEmptyEntries),
				tran_not_in = "without time".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};
			// A three-argument substring is respelled substring@. Entry 47's pattern would also
			// match it and would add a fourth argument.
			result[46] = new TranslateItem()
			{
				tran_e = true,
				tran_action = new TaltatiaRegular
				(
					"substring\\((.+),(.+),(.+)\\)",
					"substring@(\\0,\\1,\\2)"
				),
				tran_in = "substring(".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};
			// A two-argument substring gets 255 as its length. Entry 48 restores substring@( to
			// substring(.
			result[47] = new TranslateItem()
			{
				tran_e = true,
				tran_action = new TaltatiaRegular
				(
					"substring\\((.+),(.+)\\)",
					"substring@(\\0,\\1,255)"
				),
				tran_in = "substring(".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};

			// Plain E-mode replacements. now() keeps only the time of day of GetDate() through
			// style 9 text, today() gives the date at midnight through style 111, endif becomes
			// end, lcase and ucase become lower and upper, // and %% become -- comments, count()
			// becomes count(*) and long binary becomes image.
			result[48] = new TranslateItem()
			{
				tran_e = true,
				tran_action = ("now()|convert(datetime,Substring(convert(char(26),GetDate(),9),13,14))|"
							+ "today()|convert(datetime,convert(char(10),GetDate(),111))|"
							+ "substr(|substring(|"
							+ "substring@(|substring(|"
							+ "r@iserror|raiserror|"
							+ "endif|end|"
							+ "@IDENTITY_INSERT |SET IDENTITY_INSERT |"
							+ "0001-01-01|1901-01-01|   1/jan/01|1901/jan/01|1111/jan/01|1901/jan/01|"
							+ "sys.systable|systable|lcase(|lower(|ucase(|upper(|"
							+ "similar(|difference(|"
							+ "\"|| in bin||//|--|%%|--|"
							+ "count()|count(*)|"
							+ "long binary|image|").Substitute("+|")
			};

			// Applies only when the text starts with @DROP_PRIMARY_KEY: @DROP_PRIMARY_KEY t,pk
			// followed by a line break becomes ALTER TABLE t, then DROP CONSTRAINT pk on a new
			// line, keeping the break.
			result[49] = new TranslateItem()
			{
				tran_d = true,
				tran_action = new TaltatiaRegular
				(
					"@DROP_PRIMARY_KEY(.+),(.+)([\\r\\n])",
					"ALTER TABLE\\0\\r\\n  DROP CONSTRAINT \\1\\2"
				),
				tran_begin = "@DROP_PRIMARY_KEY"
			};
			// Same form when no line break follows, as at the end of the text.
			result[50] = new TranslateItem()
			{
				tran_d = true,
				tran_action = new TaltatiaRegular
				(
					"@DROP_PRIMARY_KEY(.+),(.+)",
					"ALTER TABLE\\0\\r\\n  DROP CONSTRAINT \\1"
				),
				tran_begin = "@DROP_PRIMARY_KEY"
			};

			// ADD FOREIGN KEY name( becomes ADD CONSTRAINT name FOREIGN KEY(, so the key name
			// becomes a constraint name.
			result[51] = new TranslateItem()
			{
				tran_d = true,
				tran_action = new TaltatiaRegular
				(
					"ADD~FOREIGN KEY(.+)\\(",
					"ADD CONSTRAINT \\0 FOREIGN KEY("
				),
				tran_in = "FOREIGN KEY".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};

			// A drop or delete of foreign key name followed by a comma becomes DROP CONSTRAINT
			// name,.
			result[52] = new TranslateItem()
			{
				tran_d = true,
				tran_action = new TaltatiaRegular
				(
					"(DROP|DELETE)~FOREIGN KEY(.+),",
					"DROP CONSTRAINT \\1,"
				),
				tran_in = "FOREIGN KEY".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};

			// Any remaining drop or delete foreign key becomes DROP CONSTRAINT, leaving the
			// following name unchanged.
			result[53] = new TranslateItem()
			{
				tran_d = true,
				tran_action = new TaltatiaRegular
				(
					"(DROP|DELETE)~FOREIGN KEY",
					"DROP CONSTRAINT"
				),
				tran_in = "FOREIGN KEY".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};

			// ALTER TABLE dba.orders DROP PRIMARY KEY becomes ALTER TABLE dba.orders DROP
			// CONSTRAINT PK_orders. The constraint name is PK_ plus the table name without its
			// dba. or dbo. prefix. The entry is skipped when the text already contains CONSTRAINT.
			result[54] = new TranslateItem()
			{
				tran_d = true,
				tran_action = new TaltatiaRegular
				(
					"ALTER~TABLE~(DBA\\.|DBO\\.)?(.+)([ \\r\\n\\t]+)DROP~PRIMARY KEY",
					"ALTER TABLE \\0\\1\\2DROP CONSTRAINT PK_\\1"
				),
				tran_in = "PRIMARY KEY,DROP".Split(',', StringSplitOptions.RemoveEmptyEntries),
				tran_not_in = "CONSTRAINT".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};

			// The add form names the key the same way: ALTER TABLE orders ADD PRIMARY KEY (id)
			// becomes ALTER TABLE orders ADD CONSTRAINT PK_orders PRIMARY KEY (id).
			result[55] = new TranslateItem()
			{
				tran_d = true,
				tran_action = new TaltatiaRegular
				(
					"ALTER~TABLE~(DBA\\.|DBO\\.)?(.+)([ \\r\\n\\t]+)ADD~PRIMARY KEY",
					"ALTER TABLE \\0\\1\\2ADD CONSTRAINT PK_\\1 PRIMARY KEY"
				),
				tran_in = "PRIMARY KEY,ADD".Split(',', StringSplitOptions.RemoveEmptyEntries),
				tran_not_in = "CONSTRAINT".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};

			// An int, integer, numeric(...) or decimal(...) column with DEFAULT AUTOINCREMENT
			// becomes numeric(16) IDENTITY(1,1). NOT and NULL are kept through \3 and \4, since
			// the nested numeric and decimal groups count as \1 and \2.
			result[56] = new TranslateItem()
			{
				tran_d = true,
				tran_action = new TaltatiaRegular
				(
					"(int|integer|(numeric\\(.+\\))|(decimal\\(.+\\)))~(NOT)*~(NULL)*~DEFAULT~AUTOINCREMENT",
					"numeric(16) IDENTITY(1,1) \\3 \\4"
				),
				tran_in = "autoincrement".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};

			// INCREMENT default null becomes an identity column.
			result[57] = new TranslateItem()
			{
				tran_d = true,
				tran_action = new TaltatiaRegular
				(
					"INCREMENT~default~null",
					"numeric(16) IDENTITY(1,1)"
				),
				tran_in = "INCREMENT".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};

			// Plain D-mode replacements: timestamp becomes datetime, increment and its default
			// forms become numeric(16) IDENTITY(1,1), and set forceplan statements are removed.
			result[58] = new TranslateItem()
			{
				tran_d = true,
				tran_action = ("timestamp|datetime|"
							+ "timestamp2|timestamp2|"
							+ "[timestamp|[timestamp|"
							+ "increment|numeric(16) IDENTITY(1,1)|"
							+ "[increment|[increment|"
							+ "increment default null|numeric(16) IDENTITY(1,1)|"
							+ "increment default not null|numeric(16) IDENTITY(1,1)|"
							+ "set forceplan on||set forceplan off||").Substitute("+|")
			};

			// Applies when the text starts with @TABLE_RENAME: @TABLE_RENAME old,new becomes an
			// sp_rename call on dba.old.
			result[59] = new TranslateItem()
			{
				tran_d = true,
				tran_action = new TaltatiaRegular
				(
					"@TABLE_RENAME~(.+),([^ \\t\\r\\n]+)",
					"execute sp_rename 'dba.\\0','\\1'"
				),
				tran_begin = "@TABLE_RENAME"
			};

			// @COLUMN_RENAME t,c,new renames column c of table t by calling sp_rename with 't.c'.
			result[60] = new TranslateItem()
			{
				tran_d = true,
				tran_action = new TaltatiaRegular
				(
					"@COLUMN_RENAME~(.+),([^ \\t\\r\\n]+),([^ \\t\\r\\n]+)",
					"execute sp_rename '\\0.\\1','\\2'"
				),
				tran_begin = "@COLUMN_RENAME"
			};

			// In a statement starting with ALTER that contains MODIFY, the word modify between
			// spaces becomes alter column.
			result[61] = new TranslateItem()
			{
				tran_d = true,
				tran_action = " modify | alter column |".Substitute("+|"),
				tran_begin = "ALTER",
				tran_in = "MODIFY".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};

			// In a CREATE statement that contains INDEX, removes the asc and desc column options;
			// ascii and description are listed with themselves as replacement. Texts containing
			// CURSOR, PROCEDURE, FUNCTION, VIEW, CREATE TABLE or ALTER TABLE are skipped.
			result[62] = new TranslateItem()
			{
				tran_d = true,
				tran_action = " asc|| desc|| ascii| ascii| description| description|".Substitute("+|"),
				tran_begin = "CREATE",
				tran_in = "INDEX".Split(',', StringSplitOptions.RemoveEmptyEntries),
				tran_not_in = "CURSOR,PROCEDURE,FUNCTION,VIEW,CREATE TABLE,ALTER TABLE".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};

			// mod(a,b) after a delimiter becomes a - floor(a/b)*b, so mod(7,3) gives 7 -
			// floor(7/3)*3 = 1. Runs in every mode.
			result[63] = new TranslateItem()
			{
				tran_x = true,
				tran_action = new TaltatiaRegular
				(
					"([ \\r\\n\\t\\(<=>\\+\\-\\*/,])mod`\\((.+),(.+)\\)",
					"\\0((\\1) - (floor((\\1)/(\\2))*(\\2)))"
				),
				tran_in = "mod".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};

			// Removes #EST and the text after it up to a closing parenthesis, keeping only that
			// parenthesis.
			result[64] = new TranslateItem()
			{
				tran_x = true,
				tran_action = new TaltatiaRegular
				(
					"#EST.+\\)",
					")"
				),
				tran_in = "#EST".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};
			// (index name) becomes a with(index(name)) table hint.
			result[65] = new TranslateItem()
			{
				tran_x = true,
				tran_action = new TaltatiaRegular
				(
					"\\(index[ \\t\\r\\n]+([^() \\t\\r\\n]+)`\\)",
					" with(index(\\0))"
				),
				tran_in = "(index".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};

			// In D mode, removes DROP COLUMN after a comma, so DROP COLUMN a, DROP COLUMN b
			// becomes DROP COLUMN a,b.
			result[66] = new TranslateItem()
			{
				tran_d = true,
				tran_action = new TaltatiaRegular
				(
					",~DROP COLUMN~",
					","
				),
				tran_in = "DROP COLUMN".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};

			// dateonly(x) counts whole days from day 0 to x and adds them back to 0, which leaves
			// midnight of x's date.
			result[67] = new TranslateItem()
			{
				tran_e = true,
				tran_d = true,
				tran_action = new TaltatiaRegular
				(
					"dateonly\\((.+)\\)",
					"DateAdd(day, DateDiff(day, 0, \\0), 0)"
				),
				tran_in = "dateonly".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};

			// timeonly(x) moves x back by its day count to 1900-01-01 with the same time of day.
			// An exact midnight result is returned as '1901-01-01' instead.
			result[68] = new TranslateItem()
			{
				tran_e = true,
				tran_d = true,
				tran_action = new TaltatiaRegular
				(
					"timeonly\\((.+)\\)",
					"(select (case when xttt.t = '1900-01-01 00:00' then '1901-01-01' else xttt.t end) from (select dateadd(day, datediff(day, xdtt.dt, 0), xdtt.dt) t from (select \\0 dt) xdtt) xttt)"
				),
				tran_in = "timeonly".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};

			// #TO_DUAL_ROUND takes a value v, a table alias t and a place count n. It multiplies v
			// by t.koef_na_dual when that is positive, otherwise divides by t.koef_na_mistni when
			// that is positive, otherwise gives 0, then rounds to n places as decimal(18,n). For
			// v=100, koef_na_dual 0 and koef_na_mistni 25, the result is 4.
			result[69] = new TranslateItem()
			{
				tran_e = true,
				tran_action = new TaltatiaRegular
				(
					"#TO_DUAL_ROUND`\\((.+),(.+)`,(.+)\\)",
					"convert(decimal(18,\\2)/*BY*/, round( case when \\1.koef_na_dual > 0 then (\\0) * \\1.koef_na_dual when \\1.koef_na_mistni > 0 then (\\0) / (case when \\1.koef_na_mistni <> 0 then \\1.koef_na_mistni else 1 end) else 0 end, \\2))"
				),
				tran_in = "#TO_DUAL_ROUND".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};

			// #TO_DUAL_TYPE uses the same conversion, with the third argument k (1, 2 or 3)
			// selecting the zaokr_k_na_dual column: 0 floors, 2 rounds up with ceiling, and any
			// other value rounds to mist_k_na_dual places, or mist_1_na_dual for any other k. The
			// result is decimal(15,4).
			result[70] = new TranslateItem()
			{
				tran_e = true,
				tran_action = new TaltatiaRegular
				(
					"#TO_DUAL_TYPE`\\((.+),(.+)`,(.+)\\)",
					"case when (\\2 = 1 and \\1.zaokr_1_na_dual = 0) or (\\2 = 2 and \\1.zaokr_2_na_dual = 0) or (\\2 = 3 and \\1.zaokr_3_na_dual = 0) then convert(decimal(15,4)/*BY*/, floor( case when \\1.koef_na_dual > 0 then (\\0) * \\1.koef_na_dual when \\1.koef_na_mistni > 0 then (\\0) / (case when \\1.koef_na_mistni <> 0 then \\1.koef_na_mistni else 1 end) else 0 end )) when (\\2 = 1 and \\1.zaokr_1_na_dual = 2) or (\\2 = 2 and \\1.zaokr_2_na_dual = 2) or (\\2 = 3 and \\1.zaokr_3_na_dual = 2) then convert(decimal(15,4)/*BY*/, ceiling( case when \\1.koef_na_dual > 0 then (\\0) * \\1.koef_na_dual when \\1.koef_na_mistni > 0 then (\\0) / (case when \\1.koef_na_mistni <> 0 then \\1.koef_na_mistni else 1 end) else 0 end )) else convert(decimal(15,4)/*BY*/, round( case when \\1.koef_na_dual > 0 then (\\0) * \\1.koef_na_dual when \\1.koef_na_mistni > 0 then (\\0) / (case when \\1.koef_na_mistni <> 0 then \\1.koef_na_mistni else 1 end) else 0 end, case when \\2 = 1 then \\1.mist_1_na_dual when \\2 = 2 then \\1.mist_2_na_dual when \\2 = 3 then \\1.mist_3_na_dual else \\1.mist_1_na_dual end)) end"),
					tran_in = "#TO_DUAL_TYPE".Split(',', StringSplitOptions.RemoveEmptyEntries)
			};

			return result;
		}

		/// <summary>
		/// The rewrite this entry performs: a TaltatiaRegular pattern or a find|replace list built
		/// by Substitute.
		/// </summary>
		private ITranslateString tran_action = null;
		/// <summary>
		/// Optional tokens: the entry runs only if at least one of them occurs in the text,
		/// compared ordinally and ignoring case.
		/// </summary>
		private string[] tran_in = null;
		/// <summary>
		/// Optional tokens, none of which may occur in the text.
		/// </summary>
		private string[] tran_not_in = null;
		/// <summary>
		/// Optional prefix the text must start with once leading white space is skipped.
		/// </summary>
		private string tran_begin = null;
		/// <summary>
		/// tran_x entries run in every mode; tran_d and tran_e entries run when druh contains D or
		/// E. An entry with both flags runs if either letter is present.
		/// </summary>
		private bool tran_x = false;
		private bool tran_d = false;
		private bool tran_e = false;

		/// <summary>
		/// Pool of rule arrays. Each TranslateAll call dequeues an array for itself and enqueues it
		/// again afterwards. Arrays are never discarded, so the pool ends up holding as many arrays
		/// as the most calls that ever ran at once.
		/// </summary>
		[TaltatiaStaticConstantOK]
		private static ConcurrentQueue<TranslateItem[]> translatePool = new ConcurrentQueue<TranslateItem[]>();

		/// <summary>
		/// Decides whether this entry runs on the current text. All checks use the text as left by
		/// the entries before it, not the original input.
		/// </summary>
		private bool needTran(string xsql, bool isD, bool isE)
		{
			// Null or empty text never matches, so an empty input comes back unchanged and, once
			// an entry yields an empty string, every later entry is skipped.
			if (string.IsNullOrEmpty(xsql))
				return false;

			// The mode flags are checked first; an entry whose flags do not match druh is skipped
			// without scanning the text.
			if ((tran_x) || (isD && tran_d) || (isE && tran_e))
			{
				// White space is trimmed only for the checks; the action still receives the
				// untrimmed text.
				var xsql2 = xsql.TrimStart(TaltatiaConstants.StandardWhiteChars);

				// Rejects only when none of the tokens occur. For CREATE,TABLE,#,VARCHAR, a text
				// containing just # passes, and the pattern itself decides what is rewritten.
				if (tran_in != null)
					if (tran_in.All(item => xsql2.IndexOfOrdinalIgnoreCase(item) < 0))
						return false;

				// A single excluded token anywhere in the text is enough to skip the entry.
				if (tran_not_in != null)
					if (tran_not_in.Any(item => xsql2.IndexOfOrdinalIgnoreCase(item) >= 0))
						return false;

				// The prefix test uses the trimmed text, so an indented @TABLE_RENAME still
				// qualifies.
				if (!string.IsNullOrEmpty(tran_begin))
					if (!xsql2.StartsWithOrdinalIgnoreCase(tran_begin))
						return false;

				return true;
			}
			else
				return false;
		}

		///<summary>Ostatni parametry.</summary>
		public static string TranslateAll(string vcem, string druh)
		{
			// Takes a pooled array, or builds a new one when the pool is empty, as on the first
			// call or while every pooled array is in use.
			if (!translatePool.TryDequeue(out TranslateItem[] titems))
				titems = getTranslationItems();

			try
			{
				// D enables tran_d entries and E enables tran_e entries; both letters may be
				// given, and tran_x entries run regardless.
				var isD = druh.ContainsChar('D');
				var isE = druh.ContainsChar('E');

				var odp = vcem;

				// Each entry runs at most once, in array order, on the output of the previous one.
				foreach (var trit in titems)
				{
					if (!trit.needTran(odp, isD, isE))
						continue;

					odp = trit.tran_action.Translate(odp);
				}

				return odp;
			}
			finally
			{
				// The array goes back to the pool even when an action throws.
				translatePool.Enqueue(titems);
			}
		}
	}
}

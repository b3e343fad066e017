using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Reflection;
using SyviRo.Loader.CommunicationCore;
using EvaluatorValueList = System.Collections.Generic.List<SyviRo.Utils.EvaluatorValue>;
using System.Runtime.CompilerServices;
using SyviRo.Utils.Parser;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace SyviRo.Utils
{
	/// <summary>
	/// Singleton registry of built-in functions, found by reflection over public static methods and
	/// looked up by name plus a type signature. The dictionaries are plain Dictionary instances
	/// with no locking, so registering or removing functions while expressions are being evaluated
	/// on other threads is not guarded here.
	/// </summary>
	public class FunctionEvaluator : IFunctionEvaluator
    {

        /// <summary>
        /// The Lazy runs Initialize exactly once, on first access to Instance, so the built-in
        /// functions are registered before any caller can see the object.
        /// </summary>
        [TaltatiaStaticConstantOK]
        static readonly Lazy<FunctionEvaluator> instance = new Lazy<FunctionEvaluator>(() =>
        {
            var r = new FunctionEvaluator();
            r.Initialize();
            return r;
        });

        /// <summary>
        /// Keyed by TaltatiaMethod.Key, which FindMethod matches against a lower-cased name followed
        /// by one letter per argument type in parentheses.
        /// </summary>
        private Dictionary<string, TaltatiaMethod> functions = new Dictionary<string, TaltatiaMethod>();
        /// <summary>
        /// Maps ShortKey to the declared method name and is used by FindFunctionName to return the
        /// declared spelling. Overloads share a ShortKey, so the last one registered wins; that is
        /// harmless because they share a name.
        /// </summary>
        private Dictionary<string, string> functionNames = new Dictionary<string, string>();
        /// <summary>
        /// Holds one entry per aggregate ShortKey. It is queried by IsAgregated and must be rebuilt
        /// whenever functions lose entries.
        /// </summary>
        private Dictionary<string, TaltatiaMethod> agregatedFunctions = new Dictionary<string, TaltatiaMethod>();

        /// <summary>
        /// Records which keys came from an extern registration so that RemoveExternMethods can drop
        /// exactly those keys.
        /// </summary>
        private readonly HashSet<string> externFunctionKeys = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Protected so that the only shared instance comes through Instance, while subclasses can
        /// still override Initialize and InvokeExtern.
        /// </summary>
        protected FunctionEvaluator() { }

        public static FunctionEvaluator Instance
        {
            get
            {
                return instance.Value;
            }
        }

        /// <summary>
        /// Gives each value type the single letter used in function keys. For example, Mid(string,
        /// number, number) is looked up as "mid(snn)". Any other value type cannot be part of a key
        /// and throws.
        /// </summary>
        private string typeToString(EvaluatorValueType t, string methodName, AbstractSyntaxTreeNode sender, List<Token> tokens)
        {
            switch (t)
            {
                case EvaluatorValueType.String:
                    return "s";
                case EvaluatorValueType.Number:
                    return "n";
                case EvaluatorValueType.DateTime:
                    return "t";
                case EvaluatorValueType.Bool:
                    return "b";
                default:
                    throw new TaltatiaExpressionException(string.Format("Invalid argument {0} in {1}", t.ToString(), methodName), sender, tokens);
            }
        }

        /// <summary>
        /// Registers every public static method of this class. A subclass can override this to add
        /// further sources.
        /// </summary>
        protected virtual void Initialize()
        {
            SearchForMethods(typeof(FunctionEvaluator), false);
        }

        /// <summary>
        /// When more than one domain is in use, the resolver is attached only for the duration of
        /// the call, and the finally block detaches it even if the invoked method throws. Both
        /// statements create new delegates over the same instance method, which delegate equality
        /// treats as equal, so the removal matches the one added. The method is invoked with a null
        /// target because extern functions are static.
        /// </summary>
        protected virtual object InvokeExtern(object context, System.Reflection.MethodInfo m, object obj, object[] parameters)
        {
            try
            {
                if (!TaltatiaAppDomainFactory.SingleDomain)
                    TaltatiaAppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(currentDomain_AssemblyResolve);
                return m.Invoke(null, parameters);
            }
            finally
            {
                if (!TaltatiaAppDomainFactory.SingleDomain)
                    TaltatiaAppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(currentDomain_AssemblyResolve);
            }
        }

        /// <summary>
        /// Resolves a requested assembly only when one with exactly the same full name is already
        /// loaded; otherwise it returns null and loading fails normally.
        /// </summary>
        private Assembly currentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            Assembly[] assemblies = TaltatiaAppDomain.CurrentDomain.GetAssemblies();
            return assemblies.FirstOrDefault(x => x.GetName().FullName == args.Name);
        }

        /// <summary>
        /// When onlyExtern is true, only methods whose names start with "Extern" are taken, and
        /// they are tracked as extern so that RemoveExternMethods can unload them. Registering the
        /// same type twice throws on the duplicate-key check in ProcessMethod.
        /// </summary>
        public void SearchForMethods(Type t, bool onlyExtern = false)
        {
            System.Reflection.MethodInfo[] methods = t.GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
            for (int i = 0, MAX = methods.Length; i < MAX; i++)
            {
                if (onlyExtern && !methods[i].Name.StartsWithOrdinal("Extern"))
                    continue;
                ProcessMethod(methods[i], onlyExtern);
            }
        }

        /// <summary>
        /// Drops every function declared in the given assembly. The keys are collected first
        /// because removing entries from a Dictionary while enumerating it throws.
        /// </summary>
        public void RemoveMethodsFromAssembly(Assembly assembly)
        {
            if (assembly == null)
                return;
            var keysToRemove = new List<string>();
            foreach (var kvp in functions)
            {
                Type t = kvp.Value.MethodInfo.DeclaringType;
                if (t != null && t.Assembly == assembly)
                {
                    keysToRemove.Add(kvp.Key);
                }
            }
            foreach (var key in keysToRemove)
            {
                functions.Remove(key);
                externFunctionKeys.Remove(key);
            }
            // Rebuild derived indexes
            functionNames = new Dictionary<string, string>();
            agregatedFunctions = new Dictionary<string, TaltatiaMethod>();
            foreach (var kvp in functions)
            {
                functionNames[kvp.Value.ShortKey] = kvp.Value.Name;
                // The first aggregate overload found for a ShortKey wins, which matches the
                // registration path that also refuses to overwrite an existing entry.
                if (kvp.Value.IsAggregated && !agregatedFunctions.ContainsKey(kvp.Value.ShortKey))
                {
                    agregatedFunctions.Add(kvp.Value.ShortKey, kvp.Value);
                }
            }
        }

        /// <summary>
        /// Unloads only the functions registered through the extern path; built-in functions stay
        /// registered.
        /// </summary>
        public void RemoveExternMethods()
        {
            // Returning early avoids rebuilding the indexes when there is nothing to remove.
            if (externFunctionKeys.Count == 0)
                return;
            foreach (var key in externFunctionKeys)
            {
                functions.Remove(key);
            }
            externFunctionKeys.Clear();
            // Rebuild derived indexes
            functionNames = new Dictionary<string, string>();
            agregatedFunctions = new Dictionary<string, TaltatiaMethod>();
            foreach (var kvp in functions)
            {
                functionNames[kvp.Value.ShortKey] = kvp.Value.Name;
                if (kvp.Value.IsAggregated && !agregatedFunctions.ContainsKey(kvp.Value.ShortKey))
                {
                    agregatedFunctions.Add(kvp.Value.ShortKey, kvp.Value);
                }
            }
        }

        /// <summary>
        /// A contextual method receives the evaluator context as an extra trailing argument that is
        /// not part of its lookup signature (see EvaluateFunction).
        /// </summary>
        protected bool IsMethodContextual(System.Reflection.MethodInfo m)
        {
            object[] attributes = m.GetCustomAttributes(typeof(ContextualFunctionAttribute), false);
            return attributes.Length > 0;
        }

        public void ProcessMethod(System.Reflection.MethodInfo m)
        {
            ProcessMethod(m, false);
        }

        /// <summary>
        /// Registers one method. Methods excluded by attribute are skipped silently. A name that
        /// counts as SQL, or a key that is already registered, throws and stops the whole scan.
        /// </summary>
        private void ProcessMethod(System.Reflection.MethodInfo m, bool isExtern)
        {
            // Skips the Instance getter. It is public and static, so reflection returns it, and
            // registering it from inside the Lazy factory would cause a circular dependency.
            if (m.Name.Equals("get_Instance"))
                return; // na tuto metodu vadlo ToString() kvuli cyklicke zavislosti

            if (m.GetCustomAttribute(typeof(NotForEvaluatorAttribute)) != null)
                return;

            var km = new TaltatiaMethod(m);

            // A global function must not carry a name that counts as SQL, presumably so that it
            // cannot collide with SQL in filters.
            if (m.Name.IsSql())
            {
                throw new ApplicationException(string.Format("Invalid global function name {0} ({1}).", m.Name, m.DeclaringType.Name));
            }
            TaltatiaMethod testFunc;
            // GetRow is exempt from the duplicate check, so re-registering it overwrites the entry
            // instead of throwing.
            if (functions.TryGetValue(km.Key, out testFunc))
            {
                // Temporary fix - need determine why filters are found several times for same method (GetRow()))
                if (!m.Name.Equals("GetRow"))
                {
                    string error = string.Format("Function is duplicit:\r\n{0}\r\n{1}", km.FullName, testFunc.FullName);
                    throw new ApplicationException(error);
                }
            }
            functions[km.Key] = km;
            functionNames[km.ShortKey] = m.Name;
            if (isExtern)
            {
                externFunctionKeys.Add(km.Key);
            }

            // Only the first aggregate overload for a name is kept; later overloads are registered
            // in functions but do not replace the index entry.
            if (km.IsAggregated && !IsAgregated(m.Name))
            {
                agregatedFunctions[km.ShortKey] = km;
            }
        }

		/// <summary>
		/// Returns the declared spelling of a function name, or the input unchanged when the name
		/// is not registered.
		/// </summary>
		public string FindFunctionName(string functionName)
		{
			string shortName = functionName.PBTrim().ToLower(CultureInfo.InvariantCulture);
			// Removes the first "_arg" plus one following character (5 characters in all). For
			// example, "sum_arg1" becomes "sum".
			if (shortName.Contains("_arg"))
				shortName = shortName.Remove(shortName.IndexOfOrdinal("_arg"), 5);
			string longName;
			if (functionNames.TryGetValue(shortName, out longName))
			{
				return longName;
			}
			else
				return functionName;
		}


        /// <summary>
        /// Resolution is by exact type signature only: no implicit widening is tried, and a miss
        /// returns null with both out values null. An argument type that has no letter code throws
        /// instead.
        /// </summary>
        public TaltatiaMethod FindMethod(string functionName, EvaluatorValueType[] argTypes, out IReadOnlyList<ParameterInfo> parameters, out Type returnType, AbstractSyntaxTreeNode sender, List<Token> tokens)
        {
            functionName = functionName.PBTrim().ToLower(CultureInfo.InvariantCulture);
            // The same "_arg" stripping as FindFunctionName, so both resolve a name to the same
            // key.
            if (functionName.Contains("_arg"))
                functionName = functionName.Remove(functionName.IndexOfOrdinal("_arg"), 5);
            StringBuilder sb = new StringBuilder(functionName);
            sb.Append("(");
            int MAX = argTypes.Length;
            for (int i = 0; i < MAX; i++)
            {
                sb.Append(typeToString(argTypes[i], functionName, sender, tokens));
            }

            sb.Append(")");
            functionName = sb.ToString();
            TaltatiaMethod km;
            if (functions.TryGetValue(functionName, out km))
            {
                returnType = km.ReturnType;
                parameters = km.Parameters;
                return km;
            }
            else
            {
                parameters = null;
                returnType = null;
                return null;
            }
        }

        public TaltatiaMethod FindMethod(string functionName, EvaluatorValueType[] argTypes, AbstractSyntaxTreeNode sender, List<Token> tokens)
        {
            IReadOnlyList<ParameterInfo> par;
            Type rt;
            return FindMethod(functionName, argTypes, out par, out rt, sender, tokens);
        }

        /// <summary>
        /// Unlike FindMethod, this does not trim the name first, so surrounding spaces cause a
        /// miss.
        /// </summary>
        public bool IsAgregated(string functionName)
        {
            functionName = functionName.ToLower(CultureInfo.InvariantCulture);
            if (functionName.Contains("_arg"))
                functionName = functionName.Remove(functionName.IndexOfOrdinal("_arg"), 5);
			return agregatedFunctions.ContainsKey(functionName);
        }

		/// <summary>
		/// Every element of args must be non-null here, because the argument types are inferred
		/// from their runtime types.
		/// </summary>
		public object EvaluateFunction(string functionName, object[] args, int row, HashSet<string> computes, IEvaluatorContext context, AbstractSyntaxTreeNode sender, List<Token> tokens)
        {
            return EvaluateFunction(functionName, args, null, row, computes, context, sender, tokens).DataContent;
        }

		/// <summary>
		/// Resolves the function, converts the arguments to the declared parameter types in place
		/// (the caller's args array is mutated), appends the context for contextual methods, and
		/// invokes the method. The result is wrapped with the type taken from the declared return
		/// type, not from the runtime value.
		/// </summary>
		public EvaluatorValue EvaluateFunction(string functionName, object[] args, EvaluatorValueType[] argTypes, int row, HashSet<string> computes, IEvaluatorContext context, AbstractSyntaxTreeNode sender, List<Token> tokens)
        {
            if (argTypes == null)
            {
                // Inferring the types calls GetType on every argument, so a null argument throws
                // here. Callers that may pass null must supply argTypes.
                argTypes = new EvaluatorValueType[args.Length];
                int i = 0;
                foreach (var a in args)
                {
                    argTypes[i] = EvaluatorValue.Type2ValueType(a.GetType());
                    i++;
                }
            }

            IReadOnlyList<ParameterInfo> par;
            Type rt;
            TaltatiaMethod m = FindMethod(functionName, argTypes, out par, out rt, sender, tokens);

			if (m == null)
				throw new ApplicationException(string.Format("Function {0}({1}) not found.", functionName,
					argTypes.Select(at => at.ToString()).ToString(",", "null")));
			MethodInfo mi = m.MethodInfo;

            for (int i = 0; i < args.Length; i++)
            {
                object arg = args[i];
                // A null argument is passed through unconverted; the nullable parameter types of
                // the library functions accept it.
                if (arg == null)
                    continue;
                ParameterInfo pi = par[i];
                // get argument type from evaluated function arguments
                Type argType = arg.GetType();
                if (argType != pi.ParameterType)
                    args[i] = EvaluatorValue.ChangeType(arg, pi.ParameterType, argType);
            }

            object[] parameters;
            // A contextual method takes the context as its last parameter. Row is written onto the
            // shared context object just before the call, so the method sees the row currently
            // being evaluated.
            if (IsMethodContextual(mi))
            {
                parameters = new object[args.Length + 1];
                args.CopyTo(parameters, 0);
                parameters[args.Length] = context;
                context.Row = row;
            }
            else
                parameters = args;

            object result = null;
			// Only methods whose names start with "Extern" go through the domain-aware invoker;
			// the target is ignored because every registered method is static.
			if (mi.Name.StartsWithOrdinal("Extern"))
				result = InvokeExtern(context, mi, this, parameters);
			else
				result = mi.Invoke(this, parameters);
            EvaluatorValueType returnValueType = EvaluatorValue.Type2ValueType(rt);
            return new EvaluatorValue(returnValueType, result);
        }

        public ReadOnlyDictionary<string, TaltatiaMethod> GetFunctions()
        {
            return functions.AsReadOnly();
        }

        public ReadOnlyDictionary<string, TaltatiaMethod> GetAggregatedFunctions()
        {
            return agregatedFunctions.AsReadOnly();
        }

		#region FnEval Methods

		/// <summary>
		/// Calculates the absolute value of a number.
		/// </summary>
        [TaltatiaMethodDescription("Calculates the absolute value of a number.", "Returns the absolute value of a number. If the input number is null, Abs returns null.", "The number for which you want the absolute value.")]
		public static decimal? Abs(decimal? n)
		{
            return n != null ? Math.Abs(n.Value) : (decimal?)null;
		}

		/// <summary>
		/// Calculates the arccosine of an angle.
		/// </summary>
        [TaltatiaMethodDescription("Calculates the arccosine of an angle.", "Returns the arccosine of a number (ratio) if it succeeds. If the input number is null, ACos returns null.", "The ratio of the lengths of two sides of a "
            + "triangle for which you want a corresponding angle (in radians). The ratio must be a value between -1 and 1 including boundaries or returns error.")]
		public static decimal? ACos(decimal? n)
		{
			return n != null ? (decimal)Math.Acos((double)n.Value) : (decimal?)null;
		}

		/// <summary>
		/// Converts the first character of a string to its ASCII integer 
		/// value. You can use Asc to find out the case of a character by testing whether its ASCII value is within the appropriate range.
		/// </summary>
        [TaltatiaMethodDescription("Converts the first character of a string to its ASCII integer value. You can use Asc to find out the case of a character by testing whether "
			+ "its ASCII value is within the appropriate range.", "Returns the ASCII value of the first character in a string. If the input string is null, Asc returns null.", "The string for which you want the ASCII value of the first character.")]
        public static int? Asc(string s)
        {
            return s != null ? (string.IsNullOrEmpty(s) ? 0 : (int)s[0]) : (int?)null;
        }

        [TaltatiaMethodDescription("Converts the first character of a string to its cp1250 ASCII integer value. You can use AscA to find out the case of a character by testing whether "
			+ "its ASCII value is within the appropriate range.", "Returns the cp1250 ASCII value of the first character in a string. If the string is null, AscA returns null.", "The string for which you want the cp1250 ASCII value of the first character.")]
		public static int? AscA(string s)
		{
			if (string.IsNullOrEmpty(s))
				return 0;
			return (int)EncodingExtensions.Encoding1250.GetBytes(s.PBLeft(1))[0];
		}

		public static int? Ascii(string s)
		{
			if (string.IsNullOrEmpty(s))
				return 0;
			return (int)EncodingExtensions.Encoding1250.GetBytes(s.PBLeft(1))[0];
		}

		public static int? Unicode(string s)
		{
			if (string.IsNullOrEmpty(s))
				return 0;
			return (int)s[0];
		}

		/// <summary>
		/// Calculates the arcsine of an angle.
		/// </summary>
        [TaltatiaMethodDescription("Calculates the arcsine of an angle.", "Returns the arcsine of a number (ratio) if it succeeds. If the input number is null, ASin returns null.", "The ratio of the lengths of two sides of a triangle"
			+ " for which you want a corresponding angle (in radians). The ratio must be a value between -1 and 1 including boundaries or returns error.")]
		public static decimal? ASin(decimal? n)
		{
			return n != null ? (decimal)Math.Asin((double)n.Value) : (decimal?)null;
		}

		/// <summary>
		/// Calculates the arctangent of an angle.
		/// </summary>
        [TaltatiaMethodDescription("Calculates the arctangent of an angle.", "Returns the arctangent of a number (ratio) if it succeeds. If the input number is null, ATan returns null.", "The ratio of the lengths of two sides of a triangle"
            + " for which you want a corresponding angle (in radians).")]
		public static decimal? ATan(decimal? n)
		{
			return n != null ? (decimal)Math.Atan((double)n.Value) : (decimal?)null;
		}

		/// <summary>
		/// Returns the average (arithmetic means) of all the values.
		/// </summary>
		public static decimal? Avg(decimal? akt, decimal? agreg, int? rowcount, int? step)
		{
			// Running average. For every step before the last, the step returns a running sum;
			// when rowcount equals step, that sum is divided once by rowcount. For example, with 3
			// rows and values 2, 4 and 6 the results are 2, then 6, then (6 + 6) / 3 = 4. A null
			// akt keeps the sum unchanged, but the division is still by rowcount.
			return agreg != null ? (akt != null ? (rowcount != step ? (akt + agreg) : (akt + agreg) / ((decimal?)rowcount)) : (rowcount != step ? agreg : agreg / ((decimal?)rowcount))) : akt;			
		}

		public static decimal? Avg(DateTime? akt, DateTime? agreg, int? rowcount, int? step)
		{
            // Only the time-of-day part takes part, as milliseconds since midnight; the date part
            // is ignored. For example, 06:00 becomes 21,600,000.
            decimal? aktMils = akt != null ? (decimal?)akt.Value.TimeOfDay.TotalMilliseconds : null;
            decimal? agregMils = agreg != null ? (decimal?)agreg.Value.TimeOfDay.TotalMilliseconds : null;
            return agregMils != null ? (aktMils != null ? (rowcount != step ? (aktMils + agregMils) : (aktMils + agregMils) / ((decimal?)rowcount)) : (rowcount != step ? agregMils : agregMils / ((decimal?)rowcount))) : aktMils;
		}

		public static decimal? Avg(DateTime? akt, decimal? agreg, int? rowcount, int? step)
		{
            decimal? aktMils = akt != null ? (decimal?)akt.Value.TimeOfDay.TotalMilliseconds : null;
            return agreg != null ? (aktMils != null ? (rowcount != step ? (aktMils + agreg) : (aktMils + agreg) / ((decimal?)rowcount)) : (rowcount != step ? agreg : agreg / ((decimal?)rowcount))) : aktMils;
		}

		/// <summary>
		/// Determines the smallest whole number that is greater than or equal to a specified number.
		/// </summary>
        [TaltatiaMethodDescription("Determines the smallest whole number that is greater than or equal to a specified number.", "Returns the smallest whole number that is greater than or equal to input number. If the number is null, Ceiling returns null.", "The number for which you want the smallest whole number"
			+ " that is greater than or equal to it.")]
        public static decimal? Ceiling(decimal? n)
        {
			// The decimal is first narrowed to int, so values beyond the int range throw
			// OverflowException.
			int? i = n != null ? (int?)Math.Ceiling(n.Value) : null;
            return i != null ? (int?)i : (decimal?)null;
		}

		/// <summary>
		/// Converts an ASCII integer value to a char (as string with length 1).
		/// </summary>
		/// <param name="n">An integer you want to convert to a character (has to be 2 byte value - between 0 and 65535 including boundaries).</param>
		// <returns>Character for the ASCII value (as string with length 1).</returns>
        [TaltatiaMethodDescription("Converts an ASCII integer value to a char (as string with length 1).", "Returns character for the ASCII value (as string with length 1). If the input number is null, Char returns null.", "An integer you want to convert to a character (has to be 2 byte value - between 0 and 65535 including boundaries).")]
		public static string Char(decimal? n)
		{
			// The explicit conversion from decimal to char truncates the fraction and throws
			// outside 0 to 65535.
			return n != null ? new string((char)n.Value, 1) : null;
		}

        public static string NChar(int? n)
        {
            return n != null ? new string((char)n.Value, 1) : null;
        }

        public static string CharW(int? n)
        {
            // Only single-byte codes 0 to 255 are decoded through code page 1250; anything else
            // gives null.
            return n != null ? n >= 0 && n <= 255 ? EncodingExtensions.Encoding1250.GetString(new Byte[] { (Byte)n.Value }) : null : null;
        }

		/// <summary>
		/// Extracts the first character of a string
		/// </summary>
        [TaltatiaMethodDescription("Extracts the first character of a string", "Returns the first character of input string (as string with length 1 or 0). If the input string is null, Char returns null. If the input string is empty, Char "
			+ "returns empty string", "A string that begins with the character you want. The rest of the string is ignored.")]
        public static string Char(string s)
        {
            return s == null ? null : (string.IsNullOrEmpty(s) ? string.Empty : new string(s[0], 1));
        }

		/// <summary>
		/// Converts a cp1250 ASCII integer value to a char (as string with length 1).
		/// </summary>
		/// <param name="n">An integer you want to convert to a character (has to be 1 byte value - between 0 and 255 including boundaries).</param>
		// <returns>Character for the cp1250 ASCII value.</returns>
        [TaltatiaMethodDescription("Converts a cp1250 ASCII integer value to a char (as string with length 1).", "Returns character for the cp1250 ASCII value. If input number is null, Char returns null.","An integer you want to convert to a character (has to be 1 byte value - between 0 and 255 including boundaries).")]
		public static string CharA(decimal? n)
		{
			// The explicit conversion from decimal to byte throws outside 0 to 255.
			return n != null ? EncodingExtensions.Encoding1250.GetString(new[] { (byte)n.Value }) : null;
		}

		/// <summary>
		/// Resolve if the input string is null and returns the input string or empty string.
		/// </summary>
        [TaltatiaMethodDescription("Resolve if the input string is null and returns the input string or empty string.", "Returns the string from the input if it is not null. If the"
			+ " input string is null, Coalesce returns empty string", "A string which is tested if it has a value or is null.")]
		public static string Coalesce(string s)
		{
			return s ?? string.Empty;
		}
		
		/// <summary>
			/// Resolve if the input number is null and returns the input number or 0.
		/// </summary>
        [NotForEvaluator]
        [TaltatiaMethodDescription("Resolve if the input number is null and returns the input number or 0.", "Returns the number from the input if it is not null. If the"
            + " input number is null, Coalesce returns 0", "A number which is tested if it has a value or is null.")]
		public static int Coalesce(int? n)
		{
			return n != null ? (int)n : 0;
		}

        [TaltatiaMethodDescription("Resolve if the input number is null and returns the input number or 0.", "Returns the number from the input if it is not null. If the"
            + " input number is null, Coalesce returns 0", "A number which is tested if it has a value or is null.")]
        public static decimal Coalesce(decimal? n)
        {
            return n != null ? (decimal)n : 0;
        }

		/// <summary>
		/// Resolve if the input DateTime is null and returns the input DateTime or empty DateTime.
		/// </summary>
        [TaltatiaMethodDescription("Resolve if the input DateTime is null and returns the input DateTime or empty DateTime.", "Returns the DateTime from the input if it is not null. If the"
			+ " input DateTime is null, Coalesce returns empty DateTime", "A DateTime which is tested if it has a value or is null.")]
		public static DateTime Coalesce(DateTime? d)
		{
			return d ?? DateTimeExtensions.EmptyDate;
		}

		/// <summary>
		/// Resolve if the input strings are null and returns the first input no-null string or empty string.
		/// </summary>
        [TaltatiaMethodDescription("Resolve if the input strings are null and returns the first input no-null string or empty string.", "Returns the first string from the input wich is not null. If all of them are null,"
			+ " Coalesce returns empty string", "A string which is tested first if it has a value or is null.", "A string which is tested if it has a value or is null after the first string is null.")]
		public static string Coalesce(string s, string def)
		{
			return s ?? def ?? string.Empty;
		}

		/// <summary>
		/// Resolve if the input numbers are null and returns the first input no-null number or 0.
		/// </summary>
        [NotForEvaluator]
        [TaltatiaMethodDescription("Resolve if the input numbers are null and returns the first input no-null number or 0.", "Returns the first number from the input which is not null. If all of them are null,"
            + " Coalesce returns 0", "A number which is tested first if it has a value or is null.", "A number which is tested if it has a value or is null after the first number is null.")]
		public static int Coalesce(int? n, int? def)
		{
			return n ?? def ?? 0;
		}

        [TaltatiaMethodDescription("Resolve if the input numbers are null and returns the first input no-null number or 0.", "Returns the first number from the input which is not null. If all of them are null,"
            + " Coalesce returns 0", "A number which is tested first if it has a value or is null.","A string which is tested if it has value or is null after the first number is null.")]
        public static decimal Coalesce(decimal? n, decimal? def)
        {
            return n ?? def ?? 0;
        }

		/// <summary>
		/// Resolve if input DateTimes are null and returns the first input no-null DateTime or empty DateTime.
		/// </summary>
        [TaltatiaMethodDescription("Resolve if input DateTimes are null and returns the first input no-null DateTime or empty DateTime.", "Returns the first DateTime from the input which is not null. If all of them are null,"
			+ " Coalesce returns empty DateTime", "A DateTime which is tested first if it has a value or is null.", "A DateTime which is tested if it has a value or is null after the first DateTime is null.")]
		public static DateTime Coalesce(DateTime? d, DateTime? def)
		{
			return d ?? def ?? DateTimeExtensions.EmptyDate;
		}

		/// <summary>
		/// Calculates the cosine of an angle.
		/// </summary>
        [TaltatiaMethodDescription("Calculates the cosine of an angle.", "Returns the cosine of input number (ratio) if it succeeds. If the input number is null, Cos returns null.", "The angle (in radians) for which you want the cosine.")]
		public static decimal? Cos(decimal? n)
		{
			return n != null ? (decimal)Math.Cos((double)n.Value) : (decimal?)null;
		}

		/// <summary>
		/// Counts the number of milliseconds since the system was started. This counter is not dependent on the CPU frequency. It's accuracy is in tens of miliseconds
		/// </summary>
        [TaltatiaMethodDescription("Counts the number of milliseconds since the system was started. This counter is not dependent on the CPU frequency. It's accuracy is in tens of miliseconds", "Returns the number of milliseconds since the system was started. ")]
        public static int Cpu()
        {
            // Keeps bits 0 to 30 of the millisecond counter, so the value stays a positive count.
            return (int)(TaltatiaStopwatch.CurrentMilliseconds & 0x000000007FFFFFFF);
        }

		/// <summary>
		/// Incremet agreg parameter and return it when both agreg and akt parameters are no-null.
		/// </summary>
        [TaltatiaMethodDescription("Incremet agreg parameter and return it when both agreg and akt parameters are no-null.", "If agreg is null, Count returns 0. If agreg has a value and akt is null, Count returns agreg. Last option occurs when both parameters agreg and akt isn't null, then Count returns agreg + 1.", "Number which when is not null will cause increment agreg", "Number which is incremented when it is not null and akt is not null", "Not used in function.", "Not used in function.")]
		public static int? Count(decimal? akt, int? agreg, decimal? rowcount, decimal? step)
		{
			// A null agreg restarts the count at 0 without counting the current value. Otherwise
			// one is added for each non-null akt.
			return agreg != null ? (akt != null ? (agreg != null ? (int?)(agreg + 1) : agreg) : agreg) : 0;
		}

		/// <summary>
		/// Incremet agreg parameter and return it when both agreg and akt parameters are no-null.
		/// </summary>
        [TaltatiaMethodDescription("Incremet agreg parameter and return it when both agreg and akt parameters are no-null.", "If agreg is null, Count returns 0. If agreg has a value and akt is null, Count returns agreg. Last option occurs when both parameters agreg and akt isn't null, then Count returns agreg + 1.", "String which when is not null will cause increment agreg", "Number which is incremented when it is not null and akt is not null", "Not used in function.", "Not used in function.")]
		public static int? Count(string akt, int? agreg, decimal? rowcount, decimal? step)
		{
			return agreg != null ? (akt != null ? (agreg != null ? (int?)(agreg + 1) : agreg) : agreg) : 0;
		}

		/// <summary>
		/// Incremet agreg parameter and return it when both agreg and akt parameters are no-null.
		/// </summary>
        [TaltatiaMethodDescription("Incremet agreg parameter and return it when both agreg and akt parameters are no-null.", "If agreg is null, Count returns 0. If agreg has a value and akt is null, Count returns agreg. Last option occurs when both parameters agreg and akt isn't null, then Count returns agreg + 1.", "DateTime which when is not null will cause increment agreg", "Number which is incremented when it is not null and akt is not null", "Not used in function.", "Not used in function.")]
		public static int? Count(DateTime? akt, int? agreg, decimal? rowcount, decimal? step)
		{
			return agreg != null ? (akt != null ? (agreg != null ? (int?)(agreg + 1) : agreg) : agreg) : 0;
		}

		/// <summary>
		/// Always returns 0.
		/// </summary>
        [TaltatiaMethodDescription("Returns 0", "Returns 0", "Not used in function.", "Not used in function.", "Not used in function.", "Not used in function.")]
		public static decimal? CumulativeSum(decimal? akt, decimal? agreg, decimal? rowcount, decimal? step)
		{
            decimal? d = 0;
            return d;
		}

		/// <summary>
		/// Converts a string, which represents a valid date, to a date value. Valid date in the string can include any combination of day , month (1 to 12 or the name or 
		/// shortcut of a month), and year (2 or 4 digits). Function assumes a 4-digit number is a year. Leading zeros are optional for month and day.
		/// </summary>
        [TaltatiaMethodDescription("Converts a string, which represents a valid date, to a date value. Valid date "
			+ "in the string can include any combination of day (1 to 31), month (1 to 12 or the name or "
			+ "shortcut of a month), and year (2 or 4 digits). Function assumes a 4-digit number is a year. "
			+ "Leading zeros are optional for month and day.", "Returns the DateTime representing date in the s. If s contains an invalid date, Date returns 1900-01-01."
			+ " If s is null, Date returns null.", "A string representing a date.")]
        public static DateTime? Date(string s)
        {
            if (s == null)
                return null;
            // A parsed date may encode a special date. In that case it is recomputed relative to
            // today with its offset; otherwise the plain date is returned.
            var d = s.ToDateTime().Date;
            SpecialDate sd;
            SpecialDateOffsetType sdot;
            int offset;
            d.GetSpecialDateAndOffsetFromDate(out sd, out sdot, out offset);
            if (sd == SyviRo.Utils.SpecialDate.Date)
            {
                return d;
            }
            else
            {
                return System.DateTime.Now.Date.GetSpecialDate(sd, sdot, offset);
            }
        }

		/// <summary>
		/// Extracts a date from a DateTime value.
		/// </summary>
        [TaltatiaMethodDescription("Extracts a date from a DateTime value.", "Returns the date in d. If d is null, Date returns null.", "A DateTime value.")]
        public static DateTime? Date(DateTime? d)
        {
			return d != null ? (DateTime?)d.Value.Date : null;
		}

		/// <summary>
		/// Combines numbers representing the year, month, and day into a date value.
		/// </summary>
        [TaltatiaMethodDescription("Combines numbers representing the year, month, and day into a date value.", "Returns the date specified by the integers for year, month, and day as a date datatype. If any"
			+ " value is invalid (out of the range of values for dates), Date throw System.ArgumentOutOfRangeException exception. If any argument's value is null, Date returns null.", 
			"The 4-digit year (1 to 9999) of the date", "The 1- or 2-digit integer for the month (1 to 12) of the year", "A 1- or 2-digit "
			+ "integer for the day (1 to 31) of the month")]
		public static DateTime? Date(int? y, int? m, int? d)
		{
			// Invalid parts, such as month 13, throw from the DateTime constructor.
			return y != null && m != null && d != null ? (DateTime?)(new DateTime(y.Value, m.Value, d.Value)) : null;
		}

		/// <summary>
		/// Extracts a date from a DateTime value.
		/// </summary>
        [TaltatiaMethodDescription("Extracts a date from a DateTime value.", "Returns the date in d. If d is null, Date returns null.", "A DateTime value.")]
        public static System.DateTime? DateTime(System.DateTime? d)
		{
			return d != null ? (DateTime?)d.Value.Date : null;
		}

		/// <summary>
		/// Combines a date value and a time value into a DateTime value.
		/// </summary>
        [TaltatiaMethodDescription("Combines a date value and a time value into a DateTime value.", "Returns a DateTime value based on the values in d and optionally t. If any parameters's value is null, DateTime returns null.", "A DateTime representing date information.", "A DateTime "
			 + "representing time information. If you omit time, function sets time to 00:00:00.000000 (midnight).")]
        public static DateTime? DateTime(DateTime? d, DateTime? t)
		{
			return d != null && t != null ? (DateTime?)DateTimeExtensions.ToDateTime(d.Value, t.Value) : null;
		}

		/// <summary>
		/// Converts a string to a DateTime value.
		/// </summary>
        [TaltatiaMethodDescription("Converts a string to a DateTime value.", "Returns the DateTime represented in s. If s contains an invalid datetime, DateTime returns 1900-01-01 00:00:00."
			+ " If s is null, DateTime returns null.", "A string containing a DateTime.")]
        public static DateTime? DateTime(string s)
		{
			return s != null ? (DateTime?)s.ToDateTime() : null;
		}

		/// <summary>
		/// Obtains the day of the month in a date value.
		/// </summary>
        [TaltatiaMethodDescription("Obtains the day of the month in a date value.", "Returns an integer (1 to 31) representing the day of the month in d. If d is null, Day returns null.", "A DateTime from which you want the day of the month")]
        public static decimal? Day(DateTime? d)
		{
            int? i = d != null ? d.Value.Day : (int?)null;
			return i != null ? (int?)i : (decimal?)null;
		}

		/// <summary>
		/// Determines the day of the week in a date value and returns the weekday's name.
		/// </summary>
        [TaltatiaMethodDescription("Determines the day of the week in a date value and returns the weekday's name.", "Returns a string representing the weekday (Sunday, Monday, and so on) of date. DayName"
			+ " returns a name in the english language. If date is null, DayName returns null.", "A DateTime for which you want the name of the day.")]
        public static string DayName(DateTime? d)
        {
            return d != null ? d.Value.DayOfWeek.ToString() : null;
        }

		/// <summary>
		/// Determines the day of the week of a date value and returns the number of the weekday (starting with Sunday).
		/// </summary>
        [TaltatiaMethodDescription("Determines the day of the week of a date value and returns the number of the weekday (starting with Sunday).", "Returns an integer (1-7) representing the day of the week of date."
			+ " Sunday is day 1, Monday is day 2, and so on. If date is null, DayNumber returns null.", "A DateTime from which you want the number of the day of the week.")]
        public static int? DayNumber(DateTime? d)
        {
			return d != null ? (int?)(((int)d.Value.DayOfWeek) + 1) : null;
		}

		/// <summary>
		/// Determines the day of the week of a date value and returns the number of the weekday (starting with Monday).
		/// </summary>
        [TaltatiaMethodDescription("Determines the day of the week of a date value and returns the number of the weekday (starting with Monday).", "Returns an integer (1-7) representing the day of the week of date."
			+ " Sunday is day 7, Monday is day 1, and so on. If date is null, DayNumber returns null.", "A DateTime from which you want the number of the day of the week.")]
        public static int? DayNumber2(DateTime? d)
		{
			// Shifts DayOfWeek so that Monday is 1. For example, Sunday (0) gives (0 + 6) % 7 + 1
			// = 7, and Monday (1) gives 1.
			return d != null ? (int?)(((((int)d.Value.DayOfWeek) + 6) % 7) + 1) : null;
		}

		/// <summary>
		/// Determines the number of days one date occurs after another.
		/// </summary>
        [TaltatiaMethodDescription("Determines the number of days one date occurs after another.", "Returns the number which representing the number of days d2 occurs after d1. If d2 occurs before d1, "
			+ "DaysAfter returns a negative number. If any parameter's value is null, DaysAfter returns null.", "A DateTime that is the start date of the interval being measured",
			"A DateTime that is the end date of the interval")]
        public static int? DaysAfter(DateTime? d1, DateTime? d2)
		{
			return d1 != null && d2 != null ? (int?)(d1.Value.DaysAfter(d2.Value)) : null;
		}

		/// <summary>
		/// Converts value of a string to a real number (float). To distinguish between a string whose value is the number 0.0 and a string whose value is not a number, use the IsNumber function before calling the Real function.
		/// </summary>
        [TaltatiaMethodDescription("Parse a string to decimal number, cuts out the spaces and multiple dots.", "Returns decimal number from parsed string s, cuts out the spaces and multiple dots."
			+ " If s do not represent valid number, Real returns 0. If s is null, Real returns null.", "A string which you want to parse to number.")]
        public static decimal? Dec(string s)
		{
			return s != null ? (decimal?)s.Dec2() : null;
		}

		/// <summary>
		/// Raises e (Euler's number) to the specified power. The inverse of the Exp function is the Log function.
		/// </summary>
        [TaltatiaMethodDescription("Raises e (Euler's number) to the specified power. The inverse of the Exp function is the Log function.", "Returns e raised to the power n. If n is null, Exp returns null.",
            "The power to which you want to raise e (2.71828).")]
        public static decimal? Exp(decimal? n)
		{
			return n != null ? (decimal)Math.Exp((double)n.Value) : (decimal?)null;
		}

		/// <summary>
		/// Determines the factorial of a number.
		/// </summary>
        [TaltatiaMethodDescription("Determines the factorial of a number.", "Returns the factorial of n. If n is null, Fact returns null.", "The number for which you want the factorial.")]
        public static decimal? Fact(int? n)
		{
			// Recursive, and n below 1 throws, so Fact(0) is rejected. The result grows fast, and
			// the decimal multiplication throws OverflowException at roughly n = 28.
			decimal factN = 1;
			decimal? factNd;
			if (n == null) return null;
			if (n < 1)
                throw new ArgumentException();
			if (n == 1) return factN;
			factNd = Fact(n - 1);
			factNd *= n;
			return factNd;
		}

		/// <summary>
		/// Builds a string of the specified length by repeating the specified characters until the result string is long enough. Use Fill in printing routines to create a line or other
		///special effect. For example, you can fill the amount line of a check with asterisks, or simulate a total line in a screen display by repeating hyphens below a column of figures.
		/// </summary>
        [TaltatiaMethodDescription("Builds a string of the specified length by repeating the specified characters until the result string is long enough. Use Fill in printing routines to create a line or other "
		+"special effect. For example, you can fill the amount line of a check with asterisks, or simulate a total line in a screen display by repeating hyphens below a column of figures.", "Returns a string n characters long filled with the characters in "
		+"the argument chars. If the argument chars has more than n characters, the first n characters of chars are used to fill the return string. If the argument chars has fewer than n "
		+"characters, the characters in chars are repeated until the return string has n characters. If any argument's value is null, Fill return null.", "A string whose value will be repeated "
		+ "to fill the return string.", "A long whose value is the length of the string you want returned.")]
        public static string Fill(string s, int? n)
		{
			return n == null ? null : s.PBFill((int)n);
		}

        [NotForEvaluator]
        [TaltatiaMethodDescription("Builds a string of the specified length by repeating the specified characters until the result string is long enough. Use Fill in printing routines to create a line or other " 
        + "special effect. For example, you can fill the amount line of a check with asterisks, or simulate a total line in a screen display by repeating hyphens below a column of figures.", "Returns a string n characters long filled with the characters in "
        + "the argument chars. If the argument chars has more than n characters, the first n characters of chars are used to fill the return string. If the argument chars has fewer than n "
        + "characters, the characters in chars are repeated until the return string has n characters. If any argument's value is null, Fill return null.", "A string whose value will be repeated "
        + "to fill the return string.", "A long whose value is the length of the string you want returned.")]
        public static string Fill(string s, decimal? n)
        {
            return n == null ? null : s.PBFill((int)n);
        }

		/// <summary>
		/// Round a specified number to the largest integer lower or equal to the number.
		/// </summary>
        [TaltatiaMethodDescription("Round a specified number to the largest integer lower or equal to the number.", "Returns the largest integer that is lower or equal to n.", "A number that you want to round.")]
		public static decimal? Floor(decimal? n)
		{
			// Narrowed to int as in Ceiling, so values out of range throw.
			int? i = n != null ? (int?)(Math.Floor(n.Value)) : null;
			return i != null ? (decimal?)i : (decimal?)null;
		}

		/// <summary>
		/// Returns row (number of a row of the formatted table in the listing). 'row' parameter is explicitly filled only in cases where it is necessary. 
		/// </summary>
		public static int GetRow(int row)
		{
			return row;
		}

		/// <summary>
		/// Returns row (number of a row of the formatted table in the listing). 'row' parameter is explicitly filled only in cases where it is necessary. 
		/// </summary>
		public static int GetRow()
		{
			return 0;
		}

		/// <summary>
		/// Obtains the hour from a time value. The hour is based on a 24-hour clock.
		/// </summary>
        [TaltatiaMethodDescription("Obtains the hour from a time value. The hour is based on a 24-hour clock.", "Returns an integer (0 to 23) whose value is "
			+ "the hour portion of time. If time is null, Hour returns null.", "Time from which you want to obtain the hour.")]
        public static decimal? Hour(DateTime? d)
        {
			int? i = d != null ? (int?)d.Value.Hour : null;
			return i != null ? (int?)i : (decimal?)null;
		}

		/// <summary>
		/// Determines the largest whole number less than or equal to a number.
		/// </summary>
        [TaltatiaMethodDescription("Determines the largest whole number less than or equal to a number.", "Returns the largest whole number less than or equal to n. If n is too small or too large to be represented as an "
			+ "integer, Int returns System.OverflowException exception. If n is null, Int returns null.", "The number for which you want the largest whole number that is less than or equal to it.")]
        public static int? Int(decimal? d)
		{
			decimal? n = d;
			// The explicit conversion from decimal to int truncates toward zero and throws outside
			// the int range.
			return n != null ? (int?)n : null;
		}

		/// <summary>
		/// Converts value of a string to an integer. To distinguish between a string whose value is the number 0 and a string whose value is not a number, use the IsNumber function before
		/// calling the Integer function.
		/// </summary>
        [TaltatiaMethodDescription("Converts value of a string to an integer. To distinguish between a string whose value is the number 0 and a string whose value is not a number, use the IsNumber function before"
			+" calling the Integer function.", "Returns the value of s as an integer if it succeeds and 0 if s is not a valid number. If s is null, Int returns null.", "A string whose value you want returned as an integer.")]
			public static int? Int(string s)
			{
				return s != null ? (int?)Integer(s) : null;
			}

		/// <summary>
		/// Converts value of a string to an integer. To distinguish between a string whose value is the number 0 and a string whose value is not a number, use the IsNumber function before
		/// calling the Integer function.
		/// </summary>
        [TaltatiaMethodDescription("Converts value of a string to an integer. To distinguish between a string whose value is the number 0 and a string whose value is not a number, use the IsNumber function before"
			+" calling the Integer function.", "Returns the value of s as an integer if it succeeds and 0 if s is not a valid number. If s is null, Integer returns null.", "A string whose value you want returned as an integer.")]
			public static int? Integer(string s)
			{
				if (s == null)
					return null;
                int ret;
                // A failed parse leaves ret at 0, so non-numeric text yields 0 rather than null.
                int.TryParse(s, out ret);
                return ret;
			}

		/// <summary>
		/// Returns the high word of an integer value.
		/// </summary>
        [TaltatiaMethodDescription("Returns the high word of an integer value.", "Returns the high word of n if it succeeds and -1 if an error occurs. If n is null, IntHigh returns null.", "A integer value from which you want high word.")]
		public static int? IntHigh(int? n)
		{
			// Masked and shifted right 16 places, which gives bits 16 to 31 as a value from 0 to
			// 65535; the 64-bit literal keeps the result non-negative.
			return n != null ? (int?)(((int)n & 0x00000000FFFF0000) >> 16) : (int?)null;
		}

		/// <summary>
		/// Returns the low word of an integer value.
		/// </summary>
        [TaltatiaMethodDescription("Returns the low word of an integer value.", "Returns the low word of n if it succeeds and -1 if an error occurs. If n is null, IntLow returns null.", "A integer value from which you want low word.")]
		public static int? IntLow(int? n)
		{
			return n != null ? n & 0x0000FFFF : (int?)null;
		}

		/// <summary>
		/// Tests whether a string value is a valid date. You can use IsDate to test whether a user-entered date is valid before you convert it to a date datatype. To convert the string into a
		/// date value, use the Date function. The year value must be in the range 01 to 9999.
		/// </summary>
        [TaltatiaMethodDescription("Tests whether a string value is a valid date. You can use IsDate to test whether a user-entered date is valid before you convert it to a date datatype. To convert the "
		+ "string into a date value, use the Date function. The year value must be in the range 01 to 9999.", "Returns true if s is a valid date and false if it is not. If s is null, IsDate returns null.", "A string whose value you want to test to determine whether it represent a valid date.")]
		public static bool? IsDate(string s)
		{
			if (s == null)
				return null;
			DateTime d;
			return System.DateTime.TryParse(s, out d);
		}
		
		/// <summary>
		/// Tests whether the value is null. Use IsNull to test whether a user-entered value or a value retrieved from the database is null.
		/// </summary>
        [NotForEvaluator]
        [TaltatiaMethodDescription("Tests whether the value is null. Use IsNull to test whether a user-entered value or a value retrieved from the database is null.", "Returns true if p is null and false if it is not.", "An integer that you want to test to determine whether it's value is null.")]
        public static bool IsNull(int? p)
		{
			return p == null;
		}

		/// <summary>
		/// Tests whether the values are null and returns first no-null value or null.
		/// </summary>
        [NotForEvaluator]
        [TaltatiaMethodDescription("Tests whether the values are null and returns first no-null value or null.", "Returns first no-null value (p, def) or null if both are null.", "An integer which is tested first if it has a value or is null.", "An integer which is "
			+ "tested if it has a value or is null after the first integer is null.")]
		public static int? IsNull(int? p, int? def)
		{
			return p == null ? def : p;
		}

        [TaltatiaMethodDescription("Tests whether the value is null. Use IsNull to test whether a user-entered value or a value retrieved from the database is null.", "Returns true if p is null and false if it is not.", "A decimal that you want to test to determine whether it's value is null.")]
        public static bool IsNull(decimal? p)
        {
            return p == null;
        }

        [TaltatiaMethodDescription("Tests whether the values are null and returns first no-null value or null.", "Returns first no-null value (p, def) or null if both are null.", "A decimal which is tested first if it has a value or is null.", "A decimal which is "
            + "tested if it has a value or is null after the first decimal is null.")]
        public static decimal? IsNull(decimal? p, decimal? def)
        {
            return p == null ? def : p;
        }

		/// <summary>
		/// Tests whether the value is null. Use IsNull to test whether a user-entered value or a value retrieved from the database is null.
		/// </summary>
        [TaltatiaMethodDescription("Tests whether the value is null. Use IsNull to test whether a user-entered value or a value retrieved from the database is null.", "Returns true if p is null and false if it is not.", "A string that you want to test to determine whether it's value is null.")]
        public static bool IsNull(string p)
		{
			return p == null;
		}

		/// <summary>
		/// Tests whether the values are null and returns first no-null value or null.
		/// </summary>
        [TaltatiaMethodDescription("Tests whether the values are null and returns first no-null value or null.", "Returns first no-null value (p, def) or null if both are null.", "A string which is tested first if it has a value or is null.", "A string which is "
			+ "tested if it has a value or is null after the first string is null.")]
		public static string IsNull(string p, string def)
		{
			return p == null ? def : p;
		}

		/// <summary>
		/// Tests whether the value is null. Use IsNull to test whether a user-entered value or a value retrieved from the database is null.
		/// </summary>
        [TaltatiaMethodDescription("Tests whether the value is null. Use IsNull to test whether a user-entered value or a value retrieved from the database is null.", "Returns true if p is null and false if it is not.", "A DateTime that you want to test to determine whether it's value is null.")]
        public static bool IsNull(DateTime? p)
		{
			return p == null;
		}

		/// <summary>
		/// Tests whether the values are null and returns first no-null value or null.
		/// </summary>
        [TaltatiaMethodDescription("Tests whether the values are null and returns first no-null value or null.", "Returns first no-null value (p, def) or null if both are null.", "A DateTime which is tested first if it has a value or is null.", "A DateTime which is "
			+ "tested if it has a value or is null after the first DateTime is null.")]
		public static DateTime? IsNull(DateTime? p, DateTime? def)
		{
			return p == null ? def : p;
		}

		/// <summary>
		/// Tests whether the value is null. Use IsNull to test whether a user-entered value or a value retrieved from the database is null.
		/// </summary>
        [TaltatiaMethodDescription("Tests whether the value is null. Use IsNull to test whether a user-entered value or a value retrieved from the database is null.", "Returns true if p is null and false if it is not.", "A bool that you want to test to determine whether its value is null.")]
        public static bool IsNull(bool? p)
		{
			return p == null;
		}

		/// <summary>
		/// Tests whether the values are null and returns first no-null value or null.
		/// </summary>
        [TaltatiaMethodDescription("Tests whether the values are null and returns first no-null value or null.", "Returns first no-null value (p, def) or null if both are null.", "A bool which is tested first if it has a value or is null.", "A bool which is "
			+ "tested if it has a value or is null after the first bool is null.")]
		public static bool? IsNull(bool? p, bool? def)
		{
			return p == null ? def : p;
		}

		/// <summary>
		/// Tests whether the value is null. Use IsNull to test whether a user-entered value or a value retrieved from the database is null.
		/// </summary>
        [TaltatiaMethodDescription("Tests whether the value is null. Use IsNull to test whether a user-entered value or a value retrieved from the database is null.", "Returns true if p is null and false if it is not.", "A object that you want to test to determine whether its value is null.")]
        public static bool IsNull(object p)
		{
            // DBNull.Value also counts as null here, for values that come straight from the
            // database.
            return p == null || p == DBNull.Value;
		}

		public static decimal? IfNull(decimal? p, decimal? val)
		{
			// Returns null when p equals val, so a sentinel value can be turned into a null.
			return p == null || p.Equals(val) ? null : p;
		}

		public static string IfNull(string p, string val)
		{
			return p == null || p.EqualsOrdinal(val) ? null : p;
		}

		public static DateTime? IfNull(DateTime? p, DateTime? val)
		{
			return p == null || p.Equals(val) ? null : p;
		}

		public static bool? IfNull(bool? p, bool? val)
		{
			return p == null || p.Equals(val) ? null : p;
		}

		/// <summary>
		/// Tests whether a string value is a valid decimal number. You can use IsNumber to test whether a user-entered decimal number is valid before you convert it to a decimal datatype. To
		///convert the string into a decimal value, use the Number function.
		/// </summary>
        [TaltatiaMethodDescription("Tests whether a string value is a valid decimal number. You can use IsNumber to test whether a user-entered decimal number is valid before you convert it to a decimal datatype. To "
		+ "convert the string into a decimal value, use the Number function.", "Returns true if s represents a valid decimal number and false if it is not. If s is null, IsNumber returns null.", "A string whose value you want to test to determine whether it represents a valid decimal number.")]
		public static bool? IsNumber(string s)
		{
			if (s == null)
				return null;
			decimal d;
			return decimal.TryParse(s, out d);
		}

		/// <summary>
		/// Tests whether a string value is a valid time. You can use IsTime to test whether a user-entered time is valid before you convert it to a DataTime. To convert the
		/// string into a time, use the Time function.
		/// </summary>
        [TaltatiaMethodDescription("Tests whether a string value is a valid time. You can use IsTime to test whether a user-entered time is valid before you convert it to a DataTime. To convert the "
		+ "string into a time, use the Time function.", "Returns true if s represents a valid time and false if it is not. If s is null, IsTime returns null.", "A string whose value you want to test to determine whether it represents a valid time.")]
		public static bool? IsTime(string s)
		{
			if (s == null)
				return null;
			DateTime d;
			return System.DateTime.TryParse(s, out d);
		}

		/// <summary>
		/// Finds position of one string within another string (last occurrence is considered).
		/// </summary>
        [TaltatiaMethodDescription("Finds position of one string within another string (last occurrence is considered).", "Returns the starting position of string what inside string s. If what is not contained in s, Pos returns 0. If there are more occurrences "
			+ "of what in s, last occurrence is considered.", "The string in which you want to find the string s's position.", "A string whose position you want to find in the string s.")]
		public static int? LastPos(string s, string what)
		{
			return s.PBRightPos(what);
		}
		
		/// <summary>
		/// Remove white spaces from begining of the string.
		/// </summary>
        [TaltatiaMethodDescription("Remove white spaces from begining of the string.", "Returns string s in which are removed white spaces from begining (left).", "A string whose begining is cleared from white spaces.")]
        public static string LeftTrim(string s)
        {
            return s.PBLeftTrim();
        }

        public static string LTrim(string s)
        {
            return s == null ? null : s.TrimStart(' ');
        }

		/// <summary>
		/// Take substring of string from begining (left) of specified length.
		/// </summary>
        [TaltatiaMethodDescription("Take substring of string from begining (left) of specified length.", "Returns begining of string s which length is len. If s or len is null, Left "
			+ "returns null. If len is greater or equal to string length, whole string is returned.", "A string from which you want substring from left.", "A number representing how long substring you want.")]
        public static string Left(string s, decimal? len)
        {
            return len == null ? null : s.PBLeft((int)len);
        }

		/// <summary>
		/// Retrive length of a string.
		/// </summary>
        [TaltatiaMethodDescription("Retrive length of a string.", "Returns length of string s. If s is null, Len returns null.", "A string whose length you want.")]
        public static decimal? Len(string s)
		{
            int? i = s != null ? (int?)(s.Length) : null;
			return i != null ? (decimal?)i : (decimal?)null;
		}

		/// <summary>
		/// Calculates the natural logarithm of an input number. The inverse of the Log function is the Exp function (with base e).
		/// </summary>
        [TaltatiaMethodDescription("Calculates the natural logarithm of an input number. The inverse of the Log function is the Exp function (with base e).", "Returns natural logarithm of n.", "A number for which you want natural logarithm.")]
        public static decimal? Log(decimal? n)
		{
			if (n == null)
				return null;
			if (n > 0)
				return (decimal)Math.Log((double)n.Value);
			if (n == 0)
				return null;
			return null; // negative value - imaginary log - currently not calculable
      }

		/// <summary>
		/// Calculates the logarithm (with base 10) of an input number. The inverse of the LogTen function is the Exp function (with base 10).
		/// </summary>
		[TaltatiaMethodDescription("Calculates the logarithm (with base 10) of an input number. The inverse of the LogTen function is the Exp function (with base 10).", "Returns logarithm (with base 10) of n.", "A number for which you want "
		+ "logarithm (with base 10).")]
		public static decimal? LogTen(decimal? n)
		{
			if (n == null)
				return null;
			if (n > 0)
				return (decimal)Math.Log10((double)n.Value);
			if (n == 0)
				return null;
			return null; // negative value - imaginary log - currently not calculable
		}

		/// <summary>
		/// Parse string to the whole number, cut out all spaces and decimal places.
		/// </summary>
        [TaltatiaMethodDescription("Parse string to the whole number, cut out all spaces and decimal places.", "Returns the whole number / integer. If string s is null or contains letters, function returns 0. Also cut out all spaces and decimal places.",
			"A string which you want to parse to whole number.")]
		public static int Long(string s)
		{
            try
            {
                int number = 0;
                if (s == null)
                    return number;

                // The steps run from strict to loose: a plain int, then the text with spaces
                // removed, then the integer part before the first comma, and finally before the
                // first dot. For example, "1 234,56" gives 1234.
                if (int.TryParse(s, out number))
                    return number;

                s = s.Replace(" ", "").Trim();

                if (int.TryParse(s, out number))
                    return number;

                if (s.Contains(',') && int.TryParse(s.Substring(0, s.IndexOf(',')), out number))
                    return number;

                if (s.Contains('.') && int.TryParse(s.Substring(0, s.IndexOf('.')), out number))
                    return number;

                return 0;
            }
            catch (System.Threading.ThreadAbortException)
            {
                throw;
            }
            catch
            {
                return 0;
            }
		}

		/// <summary>
		/// Convert decimal value into integer.
		/// </summary>
        [TaltatiaMethodDescription("Convert decimal value into integer.", "Returns an integer converted from decimal n. If n is null, Long retuns 0.", "A decimal which is converted to integer.")]
        public static int Long(decimal? n)
		{
			return n != null ? (int)n : 0;
		}

		/// <summary>
		/// Transform string's characters to lower case.
		/// </summary>
        [TaltatiaMethodDescription("Transform string's characters to lower case.", "Returns string in lower case form.", "A string which you want in lower case form.")]
		public static string Lower(string s)
		{
			return s == null ? null : s.ToLowerInvariant();
		}

		/// <summary>
		/// Determines whether input string satisfies specified patter.
		/// </summary>
        [TaltatiaMethodDescription("Determines whether input string satisfies specified patter.", "Returns true if string s satisfies patten pattern. Else returns false.")]
        public static bool Match(string s, string pattern)
        {
        	return Regex.IsMatch(s, pattern);
        }

		/// <summary>
		/// Compare two decimal values and returns the value which is higher.
		/// </summary>
        [TaltatiaMethodDescription("Compare two decimal values and returns the value which is higher.", "Returns higher decimal value between akt and agreg. If one of them is null, Max returns the other value."
			+ " If both of them are null, Max returns null.", "First decimal value participating in comparison.", "Second decimal value participating in comparison.")]
        public static decimal? Max(decimal? akt, decimal? agreg, decimal? rowcount, decimal? step)
		{
			return agreg == null ? akt : (akt == null ? agreg : (akt > agreg ? akt : agreg));
		}

		/// <summary>
		/// Compare two strings and returns the string which is higher (in alfanumerical meaning).
		/// </summary>
        [TaltatiaMethodDescription("Compare two strings and returns the string which is higher (in alfanumerical meaning).", "Returns higher string between akt and agreg. If one of them is null, Max returns the other string."
			+ " If both of them are null, Max returns null.", "First string value participating in comparison.", "Second string value participating in comparison.")]
        public static string Max(string akt, string agreg, decimal? rowcount, decimal? step)
		{
			return agreg == null ? akt : (akt == null ? agreg : (akt.CompareToInvariant(agreg) > 0 ? akt : agreg));
		}

		/// <summary>
		/// Compare two DateTimes and returns the DateTime which is higher (later).
		/// </summary>
        [TaltatiaMethodDescription("Compare two DateTimes and returns the DateTime which is higher (later).", "Returns higher DateTime between akt and agreg. If one of them is null, Max returns the other DateTime."
			+ " If both of them are null, Max returns null.", "First DateTime value participating in comparison.", "Second DateTime value participating in comparison.")]
        public static DateTime? Max(DateTime? akt, DateTime? agreg, decimal? rowcount, decimal? step)
		{
			return agreg == null ? akt : (akt == null ? agreg : (akt.Value.CompareTo(agreg.Value) > 0 ? akt : agreg));
		}
		/// <summary>
		/// Take substring of string from specified position to the end of the string.
		/// </summary>
        [TaltatiaMethodDescription("Take substring of string from specified position to the end of the string.", "Returns substring of s from position from. If s or from is null, Min returns null.", "A string from which you want substring.", "A decimal "
			+ "representing position from which you want substring from string s.")]
        public static string Mid(string s, decimal? from)
        {
            return from == null ? null : s.PBMid((int)from);
        }

		/// <summary>
		/// Take substring of string from specified position of specified length of the string.
		/// </summary>
        [TaltatiaMethodDescription("Take substring of string from specified position of specified length of the string.", "Returns substring of s from position from of length len. If s or from is null, Min returns null.", "A string from which you want substring.", "A decimal "
			+ "representing position from which you want substring from string s.", "A decimal representing length of substring of the string.")]
        public static string Mid(string s, decimal? from, decimal? len)
        {
            return from == null || len == null ? null : s.PBMid((int)from, (int)len);
        }

		/// <summary>
		/// Compare two decimal values and returns the value which is lower.
		/// </summary>
        [TaltatiaMethodDescription("Compare two decimal values and returns the value which is lower.", "Returns lower decimal value between akt and agreg. If one of them is null, Min returns the other value."
			+ " If both of them are null, Min returns null.", "First decimal value participating in comparison.", "Second decimal value participating in comparison.")]
        public static decimal? Min(decimal? akt, decimal? agreg, decimal? rowcount, decimal? step)
		{
			return agreg == null ? akt : (akt == null ? agreg : (akt < agreg ? akt : agreg));
		}
		
		/// <summary>
		/// Compare two strings and returns the string which is lower (in alfanumerical meaning).
		/// </summary>
        [TaltatiaMethodDescription("Compare two strings and returns the string which is lower (in alfanumerical meaning).", "Returns lower string between akt and agreg. If one of them is null, Min returns the other string."
			+ " If both of them are null, Min returns null.", "First string value participating in comparison.", "Second string value participating in comparison.")]
        public static string Min(string akt, string agreg, decimal? rowcount, decimal? step)
		{
			return agreg == null ? akt : (akt == null ? agreg : (akt.CompareToInvariant(agreg) < 0 ? akt : agreg));
		}

		/// <summary>
		/// Compare two DateTimes and returns the DateTime which is lower (later).
		/// </summary>
        [TaltatiaMethodDescription("Compare two DateTimes and returns the DateTime which is lower (later).", "Returns lower DateTime between akt and agreg. If one of them is null, Min returns the other DateTime."
			+ " If both of them are null, Min returns null.", "First DateTime value participating in comparison.", "Second DateTime value participating in comparison.")]
        public static DateTime? Min(DateTime? akt, DateTime? agreg, decimal? rowcount, decimal? step)
		{
			return agreg == null ? akt : (akt == null ? agreg : (DateTime?)(akt.Value.CompareTo(agreg.Value) < 0 ? akt.Value : agreg.Value));
		}

		/// <summary>
		/// Extract minute component from DateTime and return it.
		/// </summary>
        [TaltatiaMethodDescription("Extract minute component from DateTime and return it.", "Returns minute component from DateTime d.", "A DateTime from which you want to extract minute component.")]
        public static decimal? Minute(DateTime? d)
        {
			int? i = d != null ? (int?)d.Value.Minute : null;
			return i;
		}

		/// <summary>
		/// Detrmine remainder after division of two specified numbers.
		/// </summary>
        [TaltatiaMethodDescription("Detrmine remainder after division of two specified numbers.", "Returns remainder after division x divide y. If x or y is null, Mod returns null. If y is 0, Mod returns null.",
			"A number representnig dividend of division operation.", "A number representnig divisor of division operation.")]
        public static decimal? Mod(decimal? x, decimal? y)
		{
			return x != null ? (y != null ? (y != 0.0m ? (decimal?)decimal.Remainder(x.Value, y.Value) : null) : y) : (decimal?)null;
		}

		/// <summary>
		/// Extract month component from DateTime and return it.
		/// </summary>
        [TaltatiaMethodDescription("Extract month component from DateTime and return it.", "Returns month component from DateTime d.", "A DateTime from which you want to extract month component.")]
        public static decimal? Month(DateTime? d)
        {
			int? i = d != null ? (int?)d.Value.Month : null;
			return i;
		}

		/// <summary>
		/// Checks if the input date's year is greater then 1901 and return it as string.
		/// </summary>
        [TaltatiaMethodDescription("Checks if the input date's year is greater then 1901 and return it as string.", "Returns d in format DD.MM.YYYY as string. If year of d is lesser or equal 1901 or d is null, NoEmptyDate returns empty string.",
			"A DateTime which is tested on year value and is returned in DD.MM.YYYY format.")]
        public static string NoEmptyDate(DateTime? d)
        {
			// Dates in or before 1901 are treated as empty and give an empty string.
			return d == null || d.Value.PBStringFormat("YYYY-MM-DD").PBLeft(4).PBToInt() <= 1901 ? "" : d.Value.PBStringFormat("DD.MM.YYYY");
		}

		/// <summary>
		/// Get actual time of the system.
		/// </summary>
        [TaltatiaMethodDescription("Get actual time of the system.", "Returns actual time of the system.")]
        public static DateTime? Now()
		{
			return System.DateTime.Now;
		}

		/// <summary>
		/// Parse a string to decimal number, cuts out the spaces and multiple dots.
		/// </summary>
        [TaltatiaMethodDescription("Parse a string to decimal number, cuts out the spaces and multiple dots.", "Returns decimal number from parsed string s, cuts out the spaces and multiple dots."
			+ " If s do not represent valid number, Number returns 0. If s is null, Number returns null.", "A string which you want to parse to number.")]
        public static decimal? Number(string s)
		{
			return Dec(s);
		}

        public static decimal? Pi()
        {
            return (decimal) 3.14159265358979;
        }

		/// <summary>
		/// Calculate multiplication of specified number and irrational number Pi (3,14...)
		/// </summary>
        [TaltatiaMethodDescription("Calculate multiplication of specified number and irrational number Pi (3,14...)", "Returns result of multiplication of number n and number Pi (3,14...)", "A number which you want to multiply by Pi.")]
        public static decimal? Pi(decimal? n)
		{
			decimal pi3 = (decimal) 3.14159265358979;
			return n != null ? (decimal?)(pi3 * n) : (decimal?)null;
		}

		/// <summary>
		/// Finds position of one string within another string (first occurrence is considered).
		/// </summary>
        [TaltatiaMethodDescription("Finds position of one string within another string (first occurrence is considered).", "Returns the starting position of string what inside string s. If what is not contained in s, Pos returns 0. If there are more occurrences "
			+ "of what in s, first occurrence is considered.", "The string in which you want to find the string s's position.", "A string whose position you want to find in the string s.")]
		public static decimal? Pos(string s, string what)
		{
			return s.PBPos(what);
		}

		/// <summary>
		/// Finds position of one string within another string from specific position  (first occurrence is considered).
		/// </summary>
        [TaltatiaMethodDescription("Finds position of one string within another string from specific position (first occurrence is considered).", "Returns the starting position of string what from string s from position from. If what is not contained in s from position from, "
			+ "Pos returns 0. If there are more occurrences of what in s, first occurrence is considered.", "A string in which you want to find the string s's position from position from.", "A string whose position you want to find in the string s "
			+ "from position from.", "A number which represent position from which you want to search string what within string s.")]
		public static decimal? Pos(string s, string what, decimal? from)
		{
            return from != null ? (decimal?)s.PBPos(what, (int)from) : null;
		}

		/// <summary>
		/// Finds position of one string within another string,
		/// </summary>		
        public static int? CharIndex(string toFind, string toSearchIn)
		{
			return toFind != null && toSearchIn != null ? (int?)(toSearchIn.IndexOfOrdinal(toFind) + 1) : null;
		}

		/// <summary>
		/// Finds position of one string within another string,
		/// </summary>		
        public static int? CharIndex(string toFind, string toSearchIn, int? startLocation)
		{
			if (toFind == null || toSearchIn == null || startLocation == null)
				return null;
			// Converts the 1-based start to a 0-based index. The result is 1-based again, and 0
			// means not found, because IndexOf returns -1.
			int startPos = (int)startLocation - 1;  // -1 because string start index is zero
			if (startPos < 0)
				startPos = 0; // default is start at beginning
			if (startPos >= toSearchIn.Length)
				return 0; // search outside of string
			return (int)(toSearchIn.IndexOfOrdinal(toFind, startPos) + 1);
		}

		/// <summary>
		/// Generates random number between 0 and 1.
		/// </summary>
		public static decimal? Rand()
        {
        	return (decimal)new Random().NextDouble();
        }

		/// <summary>
		/// Generates whole random number in specific range from 1 to n including.
		/// </summary>
        [TaltatiaMethodDescription("Generates whole random number in specific range from 1 to n including.", "Returns the number from 1 to n including.", "A number which is limit of generated number, maximum value.")]
        public static decimal? Rand(decimal? n)
		{
			return n != null ? (decimal?)IntExtensions.PBRandom((int)n) : null;
		}

		/// <summary>
		/// Parse a string to decimal number, cuts out the spaces and multiple dots.
		/// </summary>
        [TaltatiaMethodDescription("Parse a string to decimal number, cuts out the spaces and multiple dots.", "Returns decimal number from parsed string s, cuts out the spaces and multiple dots."
			+ " If s do not represent valid number, Real returns 0. If s is null, Real returns null.", "A string which you want to parse to number.")]
        public static decimal? Real(string s)
		{
			return Dec(s);
		}

		/// <summary>
		/// Relative data manipulation
		/// </summary>
        public static DateTime? RelativeDate(DateTime? date, decimal? nOfDays)
        {
        	return date != null && nOfDays != null ? (DateTime?)date.Value.AddDays((int)nOfDays) : null;
        }

		/// <summary>
		/// Relative time manipulation
		/// </summary>
        public static DateTime? RelativeTime(DateTime? date, decimal? nOfSeconds)
        {
        	return date != null && nOfSeconds != null ? (DateTime?)date.Value.AddSeconds((int)nOfSeconds) : null;
        }

		public static string Replace(string s, decimal? start, decimal? numOfChars, string byWhat)
		{
			return start == null || numOfChars == null ? null : s.PBReplace((int)start, (int)numOfChars, byWhat);
		}

        public static string Stuff(string s, decimal? start, decimal? numOfChars, string byWhat)
        {
            return start == null || numOfChars == null ? null : s.PBReplace((int)start, (int)numOfChars, byWhat);
        }

		public static string Replace(string s, decimal? start, decimal? numOfChars, string byWhat, bool isDirective)
		{
			if (start == null || numOfChars == null)
				return null;
			int startPos = (int)start;
			return s.PBReplace(ref startPos, (int)numOfChars, byWhat, isDirective);
		}

        public static string ReplaceFirst(string s, string what, string byWhat, bool isDirective = false)
        {
            if (s == null || what == null || byWhat == null)
                return null;
            int i = s.PBPos(what);
            if (i <= 0)
                return s;
            int count = what.PBLen();
            return s.PBReplace(ref i, count, byWhat, isDirective);
        }

        public static string Reverse(string s)
        {
            return s == null ? null : s.PBReverse();
        }

		/// <summary>
		/// Retrieve integer value by combining three input numbers.
		/// </summary>
        public static decimal? RGB(decimal? r, decimal? g, decimal? b)
        {
			// Each channel is clamped to 0 to 255 and packed as red + green × 256 + blue × 65536.
			// For example, RGB(255, 0, 0) gives 255, and RGB(0, 0, 1) gives 65536.
			if (r != null && r.Value < 0)
				r = 0;
			else if (r != null && r.Value > 255)
				r = 255;
       
			if (g != null && g.Value < 0)
				g = 0;
			else if (g != null && g.Value > 255)
				g = 255;
       
			if (b != null && b.Value < 0)
				b = 0;
			else if (b != null && b.Value > 255)
				b = 255;
            return r != null && g != null && b != null ? (decimal?)((int)r + ((int)g << 8) + ((int)b << 16)) : null;
        }


		/// <summary>
		/// Retrieve integer value by combining three hexadecimal strings.
		/// </summary>
        public static int? RGB(string s)
        {
			if (string.IsNullOrEmpty(s))
				return null;
			s = s.ReplaceChars("not #[0-9][a-f][A-F]", "");
			int value;
			if (s.TryParseRgbHexaExpression(out value))
				return value;
			return null;
        }

		/// <summary>
		/// Remove white spaces from end of the string.
		/// </summary>
        [TaltatiaMethodDescription("Remove white spaces from end of the string.", "Returns string s in which are removed white spaces from end (right).", "A string whose end is cleared from white spaces.")]
        public static string RightTrim(string s)
        {
            return s.PBRightTrim();
        }

        public static string RTrim(string s)
        {
            return s == null ? null : s.TrimEnd(' ');
        }

		/// <summary>
		/// Take substring of string from end (right) of specified length.
		/// </summary>
        [TaltatiaMethodDescription("Take substring of string from end (right) of specified length.", "Returns end of string s which length is len. If s or len is null, Right "
			+ "returns null. If len is greater or equal to string length, whole string is returned.", "A string from which you want substring from right.", "A number representing how long substring you want.")]
        public static string Right(string s, decimal? len)
        {
            return len == null ? null : s.PBRight((int)len);
        }


		/// <summary>
		/// Rounds input decimal number to n decimal places from right.
		/// </summary>
        public static decimal? Round(decimal? d, decimal? numOfPlaces)
		{
			return (d != null && numOfPlaces != null ? (decimal?)DecimalExtensions.Round(d.Value, (int)numOfPlaces) : null);
		}

		/// <summary>
		/// Extract second component from DateTime and returns it.
		/// </summary>
        public static decimal? Second(DateTime? d)
        {
			int? i = d != null ? (int?)d.Value.Second : null;
			return i;
		}

		/// <summary>
		/// Finds number of seconds between input two DateTimes.
		/// </summary>
        public static int? SecondsAfter(DateTime? d1, DateTime? d2)
        {
			// Only the time of day is compared, so the dates are ignored, and a result across
			// midnight comes out negative.
			return d1 != null && d2 != null ? (int?)((d2.Value.TimeOfDay - d1.Value.TimeOfDay).TotalSeconds) : null;
        }
		// param datepart = 'year' or 'yyyy' or 'yy' = number of years
		//                  'quarter' or 'qq' or 'q' = number of quarters
		//                  'month' or 'mm' or 'm' = number of months
		//                  'dayofyear' or 'dy' or 'y' = number of days
		//                  'day' or 'dd' or 'd' = number of days
		//                  'week' or 'wk' or 'ww' = number of weeks
		//                  'hour' or 'hh' or 'h' = number of hours
		//                  'minute' or 'mi' or 'n' = number of minutes
		//                  'second' or 'ss' or 's' = number of seconds
		//                  'millisecond' or 'ms' = number of milliseconds
		//                  'microsecond' or 'mcs' = number of microseconds
		//                  'nanosecond' or 'ns' = number of nanoseconds
		public static int? DateDiff(string datePart, DateTime? d1, DateTime? d2)
		{
			if (datePart == null || d1 == null || d2 == null)
				return null;
			switch (datePart.PBTrim().PBLower())
			{
				case "year":
				case "yy":
				case "yyyy":
					return d2.Value.Year - d1.Value.Year;
				case "quarter":
				case "qq":
				case "q":
					// Counts quarter boundaries crossed, not elapsed time. For example, 31 Mar to
					// 1 Apr of the same year gives 1.
					return (d2.Value.Year - d1.Value.Year) * 4 + (d2.Value.Month - 1) / 3 - (d1.Value.Month - 1) / 3;
				case "month":
				case "mm":
				case "m":
					return (d2.Value.Year - d1.Value.Year) * 12 + d2.Value.Month - d1.Value.Month;
				case "dayofyear":
				case "dy":
				case "y":
				case "day":
				case "dd":
				case "d":
					// Elapsed units are truncated toward zero, unlike the year and month cases,
					// which count calendar boundaries crossed.
					return (int)(d2.Value - d1.Value).TotalDays;
				case "week":
				case "wk":
				case "ww":
					return (int)((d2.Value - d1.Value).TotalDays / 7.0);
				case "hour":
				case "hh":
				case "h":
					return (int)(d2.Value - d1.Value).TotalHours;
				case "minute":
				case "mi":
				case "n":
					return (int)(d2.Value - d1.Value).TotalMinutes;
				case "second":
				case "ss":
				case "s":
					return (int)(d2.Value - d1.Value).TotalSeconds;
				case "millisecond":
				case "ms":
					return (int)(d2.Value - d1.Value).TotalMilliseconds;
				case "microsecond":
				case "mcs":
					// The cast to int is applied before the multiplication, so the microsecond and
					// nanosecond results overflow int silently for spans of about 36 minutes and 2
					// seconds respectively.
					return (int)(d2.Value - d1.Value).TotalMilliseconds * 1000;
				case "nanosecond":
				case "ns":
					return (int)(d2.Value - d1.Value).TotalMilliseconds * 1000000;
				default:
					// An unknown part yields -1 rather than throwing.
					return -1;
			}
		}
		public static int? DatePart(string datePart, DateTime? d)
		{
			if (datePart == null || d == null)
				return null;
			switch (datePart.PBTrim().PBLower())
			{
				case "year":
				case "yy":
				case "yyyy":
					return d.Value.Year;
				case "quarter":
				case "qq":
				case "q":
					return (d.Value.Month - 1) / 3 + 1;
				case "month":
				case "mm":
				case "m":
					return d.Value.Month;
				case "dayofyear":
				case "dy":
				case "y":
					return d.Value.DayOfYear;
				case "day":
				case "dd":
				case "d":
					return d.Value.Day;
				case "week":
				case "wk":
				case "ww":
                    return d.Value.ToSqlDateString().Week();
				case "hour":
				case "hh":
				case "h":
					return d.Value.Hour;
				case "minute":
				case "mi":
				case "n":
					return d.Value.Minute;
				case "second":
				case "ss":
				case "s":
					return d.Value.Second;
				case "millisecond":
				case "ms":
					return d.Value.Millisecond;
				case "microsecond":
				case "mcs":
					return d.Value.Millisecond * 1000;
				case "nanosecond":
				case "ns":
					return d.Value.Millisecond * 1000000;
				default:
					return -1;
			}
		}
		public static DateTime? DateAdd(string datePart, int? cnt, DateTime? d)
		{
			if (datePart == null || cnt == null || d == null)
				return null;
			switch (datePart.PBTrim().PBLower())
			{
				case "year":
				case "yy":
				case "yyyy":
					return d.Value.AddYears(cnt.Value);
				case "quarter":
				case "qq":
				case "q":
					return d.Value.AddMonths(cnt.Value * 3);
				case "month":
				case "mm":
				case "m":
					return d.Value.AddMonths(cnt.Value);
				case "dayofyear":
				case "dy":
				case "y":
				case "day":
				case "dd":
				case "d":
					return d.Value.AddDays(cnt.Value);
				case "week":
				case "wk":
				case "ww":
					return d.Value.AddDays(cnt.Value * 7);
				case "hour":
				case "hh":
				case "h":
					return d.Value.AddHours(cnt.Value);
				case "minute":
				case "mi":
				case "n":
					return d.Value.AddMinutes(cnt.Value);
				case "second":
				case "ss":
				case "s":
					return d.Value.AddSeconds(cnt.Value);
				case "millisecond":
				case "ms":
					return d.Value.AddMilliseconds(cnt.Value);
				case "microsecond":
				case "mcs":
					// DateTime.AddMilliseconds rounds to whole milliseconds, so counts below that
					// size may have no effect.
					return d.Value.AddMilliseconds((double)cnt.Value / 1000);
				case "nanosecond":
				case "ns":
					return d.Value.AddMilliseconds((double)cnt.Value / 1000000);
				default:
					// An unknown part yields the empty date rather than null.
					return DateTimeExtensions.EmptyDate;
			}
		}

 		/// <summary>
		/// Determine sign (+,0,-) of input number.
		/// </summary>
        public static decimal? Sign(decimal? n)
		{
            int? i = n != null ? (int?)n.Value.CompareTo(0.0M) : null;
			return i != null ? (decimal?)i : (decimal?)null;
		}

		/// <summary>
		/// Calculates the sine of an angle.
		/// </summary>
        [TaltatiaMethodDescription("Calculates the sine of an angle.", "Returns the sine of a number (ratio) if it succeeds. If the input number is null, Sin returns null.", "The angle (in radians) for which you want the sine.")]
        public static decimal? Sin(decimal? n)
		{
			return n != null ? (decimal)Math.Sin((double)n.Value) : (decimal?)null;
		}

		/// <summary>
		/// Retrieve string containing specified number of spaces.
		/// </summary>
        public static string Space(decimal? n)
        {
            return Fill(" ", n != null ? (int?)n.Value : 0);
        }

		/// <summary>
		/// Returns the square root of a specified number.
		/// </summary>
        public static decimal? Sqrt(decimal? n)
		{
            return n != null ? (decimal?)Math.Sqrt((double)n.Value) : (decimal?)null;
		}

		public static decimal? Square(decimal? n)
		{
			return n != null ? (decimal?)(n.Value * n.Value) : (decimal?)null;
		}

        public static string String(DateTime? d)
        {
			// Uses the current culture's format and strips a midnight time suffix in either of the
			// two shown shapes.
			return d != null ? d.Value.ToString().RemoveFromEnd(" 00:00:00").RemoveFromEnd(" 0:00:00") : null;
		}

		public static string String(decimal? d)
		{
			// Formats with the invariant culture and without trailing zeros. For example, 1.50
			// becomes "1.5".
			return d != null ? d.Value.ToString("0.#############################", CultureInfo.InvariantCulture) : null;
		}

		public static string String(string d)
		{
			return d?.ToString(CultureInfo.InvariantCulture);
		}

        public static string String(DateTime? d, string format)
        {
        	return d != null ? d.Value.PBStringFormat(format) : null;
        }

        public static string String(string d, string format)
        {
			return d != null ? d.PBStringFormat(format) : null;
        }

        public static string String(decimal? d, string format)
        {
        	return d != null ? d.Value.ToString(format) : null;
        }

		public static string Substring(string s, decimal? from) => from is decimal fromValue ? s.PBMid((int)fromValue) : null;

		public static string Substring(string s, decimal? from, decimal? len)
			=> from is decimal fromValue && len is decimal lenValue ? s.PBMid((int)fromValue, (int)lenValue) : null;

		/// <summary>
		///  Returns the summary of all the values.
		/// </summary>
        public static decimal? Sum(decimal? akt, decimal? agreg, decimal? rowcount, decimal? step)
		{
        	// Running sum: a null value leaves the total unchanged, and the first non-null value
        	// starts it.
        	return agreg != null ? (akt != null ? (decimal?)(akt + agreg) : agreg) : akt;
		}

        public static decimal? Sum(DateTime? akt, DateTime? agreg, decimal? rowcount, decimal? step)
        {
            // As in the time overloads of Avg, only the milliseconds since midnight are summed.
            decimal? aktMils = akt != null ? (decimal?)akt.Value.TimeOfDay.TotalMilliseconds : null;
            decimal? agregMils = agreg != null ? (decimal?)agreg.Value.TimeOfDay.TotalMilliseconds : null;
            return agregMils != null ? (aktMils != null ? (decimal?)(aktMils + agregMils) : agregMils) : aktMils;
        }

        public static decimal? Sum(DateTime? akt, decimal? agreg, decimal? rowcount, decimal? step)
        {
            decimal? aktMils = akt != null ? (decimal?)akt.Value.TimeOfDay.TotalMilliseconds : null;
            return agreg != null ? (aktMils != null ? (decimal?)(aktMils + agreg) : agreg) : aktMils;
        }

		/// <summary>
		/// Calculates the tangent of an angle.
		/// </summary>
        [TaltatiaMethodDescription("Calculates the tangent of an angle.", "Returns the tangent of a number (ratio) if it succeeds. If the input number is null, Tan returns null.", "The angle (in radians) for which you want the tangent.")]
        public static decimal? Tan(decimal? n)
		{
			return n != null ? (decimal)Math.Tan((double)n.Value) : (decimal?)null;
		}
        
		/// <summary>
		/// Extract time from DateTime and returns it.
		/// </summary>
        public static DateTime? Time(string s)
        {
			return s == null ? (DateTime?)null : s.ToDateTime().GetTime();
        }
        
		/// <summary>
		/// Extract time from DateTime and returns it.
		/// </summary>
        public static DateTime? Time(DateTime? dt)
        {
			return dt == null ? (DateTime?)null : dt.Value.GetTime();
        }

		/// <summary>
		/// Retrieve accual system's DateTime.
		/// </summary>
        public static DateTime? Today()
        {
			return System.DateTime.Now;
		}

		/// <summary>
		/// Remove whitespaces begining and ending of the string.
		/// </summary>
        public static string Trim(string s)
        {
            return s == null ? null : s.Trim();
        }

		/// <summary>
		/// Truncates input number m by n decimal places inside the number.
		/// </summary>
        public static decimal? Truncate(decimal? m, decimal? n)
		{
			return (m != null && n != null ? (decimal?)DecimalExtensions.Truncate(m.Value, (int)n) : null);
		}

		/// <summary>
		/// Retrieve uppercase form of input string.
		/// </summary>
        public static string Upper(string s)
		{
			return s == null ? null : s.ToUpperInvariant();
		}

		/// <summary>
		/// Retrive explicitly nullified string.
		/// </summary>
        public static string NullString()
        {
            return null;
        }

		/// <summary>
		/// Retrieve explicitly nullified decimal.
		/// </summary>
        public static decimal? NullDecimal()
        {
            return null;
        }

		/// <summary>
		/// Retrive explicitly nullified integer.
		/// </summary>
        public static int? NullInt()
        {
            return null;
        }

		/// <summary>
		/// Retrive explicitly nullified boolean.
		/// </summary>
        public static bool? NullBool()
        {
            return null;
        }

		/// <summary>
		/// Retrieve explicitly nullified DateTime.
		/// </summary>
        public static DateTime? NullDateTime()
        {
            return null;
        }

		/// <summary>
		/// Nullify first input if both are equal.
		/// </summary>
        public static string NullIf(string s1, string s2)
        {
			return s1.EqualsIgnoreCase(s2) ? (string)null : s1;
        }

		/// <summary>
		/// Nullify first input if both are equal.
		/// </summary>
        public static decimal? NullIf(decimal? d1, decimal? d2)
        {
        	return d1 == d2 ? null : d1;
        }

		/// <summary>
		/// Nullify first input if both are equal.
		/// </summary>
        [NotForEvaluator]
        public static int? NullIf(int? i1, int? i2)
        {
			return i1 == i2 ? null : i1;
        }

		/// <summary>
		/// Nullify first input if both are equal.
		/// </summary>
        public static bool? NullIf(bool? b1, bool? b2)
        {
			return b1 == b2 ? null : b1;
        }

		/// <summary>
		/// Nullify first input if both are equal.
		/// </summary>
        public static DateTime? NullIf(DateTime? dt1, DateTime? dt2)
        {
			return dt1 == dt2 ? null : dt1;
        }

		/// <summary>
		/// Replaces first input string when is null or empty with second parameter
		/// </summary>
        public static string IfEmpty(string s1, string s2)
        {
            return s1.IfEmpty(s2);
        }

		/// <summary>
		/// Retrieve explicitly nullified string to be used for joining strings.
		/// </summary>
        public static string ExplicitNullValue()
        {
            return "(*ExplicitNullValue*)";
        }

        /// <summary>
        /// Retrieves the string list with cap letters.
        /// </summary>
        /// <param name="s">String to be capitalized.</param>
        /// <returns>Capitalized string list.</returns>
        public static string WordCap(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            s = s.ToLowerInvariant();
            // Any character listed in seps makes the next non-separator character upper case. For
            // example, "ab-cd ef" becomes "Ab-Cd Ef".
            const string seps = "~ ,.?;:+-/*_&%$#@=[]{}()|<>";
            var result = new StringBuilder();
            bool nextIsCap = true;
            for (int i = 0; i < s.Length; i++)
            {
                string ch = s[i].ToString();
                if (seps.PBPos(ch) > 0)
                {
                    nextIsCap = true;
                }
                else
                {
                    if (nextIsCap)
                    {
                        ch = ch.ToUpperInvariant();
                        nextIsCap = false;
                    }
                }
                result.Append(ch);
            }
            return result.ToString();
        }

        public static int? Year(DateTime? d)
        {
			return d?.Year;
        }

		public static int? Sleep(int? seconds)
		{
			if (seconds == null)
				return null;
			if (seconds <= 0)
				return -1;
			// Converts seconds to milliseconds for the sleep; large inputs overflow the int
			// multiplication.
			TaltatiaThread.Sleep(seconds.Value * 1000);
			return 1;
		}

		public static int? Work(int? seconds)
		{
			if (seconds == null)
				return null;
			if (seconds <= 0)
				return -1;
			// A busy wait that keeps the thread spinning until the deadline instead of sleeping.
			DateTime endTime = System.DateTime.Now.AddSeconds((double)seconds);
			while (System.DateTime.Now < endTime) ;
			return 1;
		}

		[TaltatiaMethodCompatibilityOnlyAttribute]
		public static bool? IsArabicAndNumbers(string s)
		{
			return s == null ? (bool?)null : s.All(c => char.IsLetter(c) || char.IsNumber(c));
		}

		public static bool? IsLetterAndNumbers(string s)
		{
			return IsArabicAndNumbers(s);
		}

		[TaltatiaMethodCompatibilityOnlyAttribute]
		public static bool? IsAllArabic(string s)
		{
			return s == null ? (bool?)null : s.All(c => char.IsLetter(c));
		}

		public static bool? IsAllLetter(string s)
		{
			return IsAllArabic(s);
		}

		[TaltatiaMethodCompatibilityOnlyAttribute]
		public static bool? IsAnyArabic(string s)
		{
			return s == null ? (bool?)null : s.Any(c => char.IsLetter(c));
		}

		public static bool? IsAnyLetter(string s)
		{
			return IsAnyArabic(s);
		}

		[TaltatiaMethodCompatibilityOnlyAttribute]
		public static bool? IsArabic(string s)
		{
			return s != null ? (bool?)(s.Length > 0 && char.IsLetter(s[0])) : null;
		}

		public static bool? IsLetter(string s)
		{
			return IsArabic(s);
		}

		/// <summary>
		/// Take substring of string from begining (left) of specified length.
		/// </summary>
        [TaltatiaMethodDescription("Take substring of string from begining (left) of specified length.", "Returns begining of string s which length is len. If s or len is null, LeftA returns null. If len is greater then string length, string length is considered.", "A string from which you want substring from left.", "A number representing how long substring you want.")]
		[TaltatiaMethodCompatibilityOnlyAttribute]
		public static string LeftA(string s, decimal? len)
		{
			return Left(s, len);
		}

		/// <summary>
		/// Retrive length of a string.
		/// </summary>
        [TaltatiaMethodDescription("Retrive length of a string.", "Returns length of string s. If s is null, LenA returns null.", "A string whose length you want.")]
		[TaltatiaMethodCompatibilityOnlyAttribute]
		public static decimal? LenA(string s)
		{
			return Len(s);
		}

		[TaltatiaMethodCompatibilityOnlyAttribute]
		public static string MidA(string s, decimal? from)
		{
			return Mid(s, from);
		}

		[TaltatiaMethodCompatibilityOnlyAttribute]
		public static string MidA(string s, decimal? from, decimal? len)
		{
			return Mid(s, from, len);
		}

		/// <summary>
		/// Finds position of one string within another string (first occurrence is considered).
		/// </summary>
        [TaltatiaMethodDescription("Finds position of one string within another string (first occurrence is considered).", "Returns the starting position of string what inside string s. If what is not contained in s, PosA returns 0. If there are more occurrences of what in s, first occurrence is considered.", "The string in which you want to find the string s's position.", "A string whose position you want to find in the string s.")]
		[TaltatiaMethodCompatibilityOnlyAttribute]
		public static decimal? PosA(string s, string what)
		{
			return Pos(s, what);
		}

		/// <summary>
		/// Finds position of one string within another string from specific position  (first occurrence is considered).
		/// </summary>
        [TaltatiaMethodDescription("Finds position of one string within another string from specific position (first occurrence is considered).", "Returns the starting position of string what from string s from position from. If what is not contained in s from position from, PosA returns 0. If there are more occurrences of what in s, first occurrence is considered.", "A string in which you want to find the string s's position from position from.", "A string whose position you want to find in the string s from position from.", "A number which represent position from which you want to search string what within string s.")]
		[TaltatiaMethodCompatibilityOnlyAttribute]
		public static decimal? PosA(string s, string what, int? from)
		{
			return Pos(s, what, from != null ? (decimal?)from : null);
		}

		[TaltatiaMethodCompatibilityOnlyAttribute]
		public static string ReplaceA(string s, decimal? start, decimal? numOfChars, string byWhat)
		{
			return Replace(s, start, numOfChars, byWhat);
		}

		/// <summary>
		/// Take substring of string from end (right) of specified length.
		/// </summary>
        [TaltatiaMethodDescription("Take substring of string from end (right) of specified length.", "Returns end of string s which length is len. If s or len is null, Right returns null. If len is greater then string length, string length is considered.", "A string from which you want substring from right.", "A number representing how long substring you want.")]
		[TaltatiaMethodCompatibilityOnlyAttribute]
		public static string RightA(string s, decimal? len)
        {
			return Right(s, len);
        }

		/// <summary>
		/// Always returns -1. Function was originaly used in PowerBuilder.
		/// </summary>
		[TaltatiaMethodCompatibilityOnlyAttribute]
		public static int Beep(int n)
		{
			return -1;
		}
        
		/// <summary>
		/// Always returns 1. Function was originaly used in PowerBuilder.
		/// </summary>
		[TaltatiaMethodCompatibilityOnlyAttribute]
		public static int? Page()
		{
			return 1;
		}
        
		/// <summary>
		/// Always returns 1. Function was originaly used in PowerBuilder.
		/// </summary>
		[TaltatiaMethodCompatibilityOnlyAttribute]
		public static int? PageAbs()
		{
			return 1;
		}
        
		/// <summary>
		/// Always returns 1. Function was originaly used in PowerBuilder.
		/// </summary>
		[TaltatiaMethodCompatibilityOnlyAttribute]
		public static int? PageCount()
		{
			return 1;
		}
        
		/// <summary>
		/// Always returns 0. Function was originaly used in PowerBuilder.
		/// </summary>
		[TaltatiaMethodCompatibilityOnlyAttribute]
		public static int? PageAcross()
		{
			return 0;
		}
		
		/// <summary>
		/// Always returns 0. Function was originaly used in PowerBuilder.
		/// </summary>
		[TaltatiaMethodCompatibilityOnlyAttribute]
		public static int? PageCountAcross()
		{
			return 0;
		}

        /// <summary>
        /// Original PB function. Always returns 0.
        /// </summary>
        [TaltatiaMethodCompatibilityOnlyAttribute]
        public static decimal? First(decimal? n)
        {
            return 0;
        }

        /// <summary>
        /// Calculates the special date considering the orignal date as today. Use a string formatted like this: <SpecialDate>[<OffsetType>[<OffsetValue>]]
        /// </summary>
		/// <param name="specialDate">Kind of special date.</param>
        /// <param name="offsetType">Additional date offset to apply.</param>
        /// <param name="offset">Additional date offset too and value of day in week/month if applicable.</param>
        /// <returns>Special date or date with offset</returns>
        public static DateTime SpecialDate(string specialDate, string offsetType, int offset)
        {
            return SpecialDate(specialDate, offsetType, offset, DateTimeExtensions.EmptyDate);
        }

		/// <summary>
        /// Calculates the special date considering the orignal date as today. Use a string formatted like this: <SpecialDate>[<OffsetType>[<OffsetValue>]]
        /// </summary>
		/// <param name="specialDate">Kind of special date.</param>
        /// <param name="offsetType">Additional date offset to apply.</param>
        /// <param name="offset">Additional date offset too and value of day in week/month if applicable.</param>
        /// <param name="originalDate">Orignal date to use when appling offsets.</param>
        /// <returns>Special date or date with offset</returns>
        public static DateTime SpecialDate(string specialDate, string offsetType, int offset, DateTime originalDate)
        {
            SpecialDate specDate;
            // Both names are parsed case-insensitively, and an unknown name throws
            // ArgumentException.
            if (!specialDate.TryParseEnum<SpecialDate>(true, out specDate))
            {
                throw new ArgumentException("Invalid specialDate");
            }
            SpecialDateOffsetType offsType;
            if (!offsetType.TryParseEnum<SpecialDateOffsetType>(true, out offsType))
            {
            	throw new ArgumentException("Invalid offsetType");
            }
            return FilterExpressionUtils.GetSpecialDateWithOffsetDate(specDate, offsType, offset, originalDate);
        }
        
        /// <summary>
        /// Original SPB function, converts a normal date to special date (that can be used in filters)
        /// </summary>
        public static DateTime FromSpecialDate(DateTime date) => FromSpecialDate(date, System.DateTime.Now);

        /// <summary>
        /// Original SPB function, converts a normal date to special date (that can be used in filters)
        /// </summary>
        public static DateTime FromSpecialDate(DateTime date, DateTime originalDate)
        {
            SpecialDate sd;
            SpecialDateOffsetType sdot;
            int offset;

            // A date that does not encode a special date is returned unchanged; otherwise it is
            // recomputed relative to originalDate.
            date.GetSpecialDateAndOffsetFromDate(out sd, out sdot, out offset);

            if (sd == SyviRo.Utils.SpecialDate.Date)
                return date;

            return originalDate.GetSpecialDate(sd, sdot, offset);
        }

		#endregion
	}
}

/*
 * Holds a string-expression evaluator. Its one method, Evaluate, strips spaces from the input,
 * scans it for operator and bracket characters, and recurses on the text after each opening
 * parenthesis. Memory is created in the constructor, and the finalizer clears each collection
 * member that has been set.
 */
using System;
using System.Collections;

namespace Zalneza.Common.Utils
{
    /// <summary>
    /// This library is used to evaulate string mathematics
    /// </summary>
	public class Calculate
	{
		private const string ADD			= "+";
		private const string SUBTRACT	= "-";
		private const string MULTIPLY	= "*";
		private const string	DIVIDE		= "/";
        private const string MODULUS = "%";
		private const string POWER		= "^";
		private const string PERCENT_CHANGE			= "\\";
		private const string GREATER_THAN			= ">";
		private const string LESS_THAN	= "<";
        private const string EQUAL_TO = "==";
        private const string NOT_EQUAL_TO = "!=";

		private Hashtable Memory;
		private Hashtable Found;
        private ArrayList Undefined;
        private ArrayList FunctionArguments;

        /// <summary>
        /// Scanning stops at any of these characters. '=' and '!' are listed singly because the
        /// two-character EQUAL_TO and NOT_EQUAL_TO operators begin with them.
        /// </summary>
        private readonly char[] Delimiters = new char[] { '+', '-', '*', '/', '%', '^', '\\', '>', '<', '=', '!', '(', ')', ',' };

		/// <summary>
		/// Creates an instance of a Calc object
		/// </summary>
		public Calculate()
		{			
            // Only Memory is created here. The other collection fields stay null until assigned,
            // which is why the finalizer checks each one before clearing it.
            Memory = new Hashtable();
		}

		/// <summary>
		/// Object destructor
		/// </summary>
		~Calculate()
		{
			if (Memory != null)
				Memory.Clear();
			Memory = null;

            if (Undefined != null)
                Undefined.Clear();
            Undefined = null;

            if (FunctionArguments != null)
                FunctionArguments.Clear();
            FunctionArguments = null;

            if (Found != null)
                Found.Clear();
            Found = null;
		}

		/// <summary>
		/// Evaluates a supplied string expression
		/// </summary>
		/// <param name="Expression">String</param>
		/// <returns>string</returns>
		private string Evaluate( string Expression )
		{
			int Start		= 0;
			int Pos		= -1;
			System.Collections.ArrayList RPN = new System.Collections.ArrayList();
            
			// Every space is removed before scanning, so the positions found by IndexOfAny refer
			// to the compacted string.
			Expression = Expression.Replace(" ","").Trim();
			Pos = Expression.IndexOfAny(Delimiters, Start);
			while ( Pos >= 0 )
			{
				// The opening parenthesis itself is dropped. The prefix before it is joined to the
				// recursively evaluated tail, and scanning resumes one past the old position in
				// the rebuilt string.
				if (Expression.Substring(Pos, 1).Equals("("))
				{
					// Found a function
                    //evaluate right to left with each function call
					Expression = Expression.Substring(0, Pos) + Evaluate(Expression.Substring(Pos + 1));
                }

				Start = Pos + 1;
				Pos = Expression.IndexOfAny(Delimiters, Start);
            }
		    
			// The answer is the first RPN entry when the list has any, otherwise the rewritten
			// expression string.
			string Answer = (RPN.Count > 0) ? RPN[0].ToString() : Expression ;
			RPN.Clear(); 
			RPN = null;
			return Answer;
		}
	}
}

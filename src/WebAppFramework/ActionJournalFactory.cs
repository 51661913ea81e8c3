using System;
using System.Data;

namespace Zalneza.Common.WebAppFramework
{
	/// <summary>
    /// ActionJournalFactory Class :<br/>
	/// Creates a <c>IActionJournal</c> based on the interface repository implementation.
	/// </summary>
	/// <code>
    /// <![CDATA[ 
    /// // the instance of the action journal
    /// IActionJournal anActionJournal = 
    ///    ActionJournalFactory.DefaultInstance().AcquireActionJournal(null, AnIDbConnection);
    ///  ]]>
	/// </code>
    public sealed class ActionJournalFactory
    {
        /// <summary>
        /// The instance of the action journal factory.
        /// </summary>
        private static ActionJournalFactory Instance = null;

        /// <summary>
        /// Private Constructor.
        /// </summary>
        private ActionJournalFactory() {}

        /// <summary>
        /// Factory method used to generate/retrieve an instance of the Action Journal Factory.
        /// </summary>
        /// <returns>An instance of the action journal factory.</returns>
        public static ActionJournalFactory DefaultInstance()
        {
            // The instance is created lazily without a lock, so simultaneous first calls may
            // create more than one instance.
            if (Instance == null) Instance = new ActionJournalFactory();
            return Instance;
        }

        /// <summary>
        /// Returns an IActionJournal as configured by the type provided.
        /// Please see the current list of repository types available.
        /// </summary>
        /// <returns>An implementation of the <c>IActionJournal</c> inteface.</returns>
        public IActionJournal AcquireActionJournal(string Type, IDbConnection AnIDBConnection)
        {
            IActionJournal AnActionJournal = null;

            // Type is normalised but not used; a DefaultActionJournal is always returned.
            Type = (!String.IsNullOrEmpty(Type)) ? Type : string.Empty;
            Type.ToLower();

            // The journal uses the caller's connection and does not close it.
            AnActionJournal = new DefaultActionJournal(AnIDBConnection);

            if (AnActionJournal == null)
                throw new ArgumentException(
                      string.Format(
                            "{0} could not locate an interface based on the type ({1}) specified.",
                            GetType().Name, Type),
                        Type);

            return AnActionJournal;
        }
    }
}

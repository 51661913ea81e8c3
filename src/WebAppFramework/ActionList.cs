using System;
using System.Collections.Specialized;
using System.Data;

using Zalneza.Common.Utils;
using Zalneza.Common.Database;
using Zalneza.Common.WebAppFramework.Transform;

namespace Zalneza.Common.WebAppFramework
{
	/// <summary>
	/// A class that encapsulates the operations needed to compile and assemble a 
	/// list of the actions in the database.
	/// </summary>
	public class ActionList : ListHandlerTemplate
	{
		/// <summary>
		/// Default constructor for the class.
		/// </summary>
		public ActionList() : base()
		{
			// The list is queried as soon as it is constructed, before any render or authorization
			// check.
			Initialize();
		}

		/// <summary>
		/// Performs the operations needed to perform def construction operations.
		/// </summary>
		private void Initialize()
		{
			QueryListView();
		}

		/// <summary>
		/// Performs the operations needed to render this item into an html table line.
		/// </summary>
		/// <returns>An HTML fragment</returns>
		public override String Render()
		{
			return Render(null);
		}

		/// <summary>
		/// Performs the operations needed to render this class out into a seriealized form.
		/// </summary>
		/// <param name="ATransformer">The transformer that is to be used to render the output form of this class.</param>
		/// <returns>A string reprsentative of the contents of this list.</returns>
		public override String Render(ITransform ATransformer)
		{
			if (IsAuthorized("CONFIG:ACTION_VIEW"))
			{
				if (ATransformer != null)
					return Transform(ATransformer);
				else
					return Transform(new HTMLColumnarListTransformer());
			}
			else
			{
				// Disposed before the redirect because Response.Redirect may end the request
				// without returning.
				Dispose();
				Response.Redirect(Redirect);
				return string.Empty;
			}
		}

		/// <summary>
		/// Queries a list of already populated actions from the view and stores the resultant
		/// in this list.
		/// </summary>
		private void QueryListView()
		{
            if (ADataView != null)
			{
				NameValueCollection EncodedIdentities = new NameValueCollection();
				NameValueCollection EmbeddedLinks = new NameValueCollection();
				NameValueCollection InlineStyles = new NameValueCollection();

				IDbCommand ACommand = ADataView.CreateCommand();
				ACommand.CommandType = CommandType.StoredProcedure;
				ACommand.CommandText = "SP_Acquire_Paginated_Action_List";
	
				IDataReader AReader = null;
				
				// Filter, page and order parameters are attached before execution, since the
				// procedure needs all of them.
				AssignFilterParams(ACommand);
                AssignPaginationParams(ACommand);
                AssignOrderByParams(ACommand);

				try
				{
					AReader = ACommand.ExecuteReader();

					while (AReader.Read())
					{
						// The id shown in the list is encoded, while the link receives the raw
						// value.
						EncodedIdentities.Add("action_id", Utilities.Encode(AReader["action_id"].ToString()));
                        EmbeddedLinks.Add("action_id", ManufactureModifyUrl(Type, AReader["action_id"]));

						InlineStyles.Add("title", string.Format("color: {0};", AReader["display_color"].ToString()));

						AppendItem(AReader, EncodedIdentities, EmbeddedLinks, InlineStyles);

						// The maps are reused for every row, so they are cleared after AppendItem
						// has used them.
						EncodedIdentities.Clear();
						EmbeddedLinks.Clear();
						InlineStyles.Clear();
					}

					// Moves to the procedure's second result before the record count is read for
					// pagination.
					AReader.NextResult();
					AppendRecordCount(ACommand);
				}
				catch (Exception ex)
				{
					PostEntry("SYSTEM:ERROR", ex.Message);
				}
				finally
				{
					if (AReader != null) { AReader.Close(); AReader.Dispose(); AReader = null; }
					if (ACommand != null) { ACommand.Dispose(); ACommand = null; }
				}
			}
		}

        /// <summary>
        /// Performs the operations needed to retrieve the value of this class's instance.
        /// </summary>
        /// <returns>A string that represents the state of the list.</returns>
        public override string ToString()
        {
            // An empty string is returned, so journal narratives that format this list show
            // nothing for it.
            return string.Empty;
        }
	}
}

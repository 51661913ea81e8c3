/*
 * Builds a paginated, filterable list of modules as soon as it is constructed, and renders it as
 * columns. The query passes the base class's filter, pagination and ordering parameters. Each row
 * goes to AppendItem with an encoded module_id and a modify link on its title column. Rendering
 * requires the CONFIG:MODULE_VIEW right; without it, the handler is disposed and the response is
 * redirected.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using Zalneza.Common.Utils;
using Zalneza.Common.WebAppFramework.Transform;

namespace Zalneza.Common.WebAppFramework
{
	/// <summary>
	/// Summary description for ModuleList.
	/// </summary>
	public class ModuleList : ListHandlerTemplate
	{
		public ModuleList() : base()
		{
			Initialize();
		}

		private void Initialize()
		{
			QueryListView();			
		}
		
		public override	string			Render()
		{
			return Render(null);
		}
	
		public override	string			Render(ITransform ATransformer)
		{
			if(IsAuthorized("CONFIG:MODULE_VIEW"))
			{
				return ATransformer != null ? this.Transform(ATransformer) : this.Transform(new HTMLColumnarListTransformer());
			}

			this.Dispose();
			Response.Redirect(this.Redirect);
			return string.Empty;
		}	
		
		/// <summary>
		/// When ADataView is null, no query runs and the list stays empty without an error.
		/// </summary>
		private	void	QueryListView()
		{
			if(this.ADataView != null)
			{
				NameValueCollection	encodedIdentities	= new NameValueCollection();
				NameValueCollection	embeddedLinks	= new NameValueCollection();
				NameValueCollection	inlineStyles	= new NameValueCollection();
				
				IDbCommand			command			= ADataView.CreateCommand();
				command.CommandType = CommandType.StoredProcedure;
				command.CommandText = "SP_Acquire_Paginated_Module_List";
				IDataReader			reader			= null;

				AssignFilterParams(command);
				AssignPaginationParams(command);
				AssignOrderByParams(command);
			
				try
				{
					reader = command.ExecuteReader();

					while(reader.Read())
					{
						encodedIdentities.Add("module_id", Utilities.Encode(reader["module_id"].ToString()) );
						embeddedLinks.Add("title", ManufactureModifyUrl(this.Type, reader["module_id"]));
						AppendItem(reader, encodedIdentities, embeddedLinks, inlineStyles);
						
						// NameValueCollection.Add appends to an existing key, so the three
						// collections are cleared after each row. Otherwise the second row would
						// carry both rows' ids joined by a comma.
						encodedIdentities.Clear();
						embeddedLinks.Clear();
						inlineStyles.Clear();
					} 
					// NextResult moves past the row set before AppendRecordCount reads the count
					// from the command.
					reader.NextResult();					
					AppendRecordCount(command);
				}
				catch(Exception exception)
				{
					PostEntry("SYSTEM:ERROR", exception.Message);	
					
				}
				finally
				{
					if(reader != null)
					{
						reader.Close();
						reader.Dispose();
						reader = null;
					}
					
					if(command != null)
					{
						command.Dispose();
						command = null;
					}
				}
			}
		}
		
		/// <summary>
		/// Returns an empty string.
		/// </summary>
		public override string ToString()
		{
			return string.Empty;
		}
	}
}

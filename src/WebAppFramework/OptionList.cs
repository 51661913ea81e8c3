/*
 * Builds a paginated list of options as soon as it is constructed, optionally narrowed to one
 * module whose id arrives in Identity. For a nonzero module id, Initialize looks up the module
 * title, passes it to ApplyFilteredBy and hides the module filter before the list query runs with
 * that id attached. A module choice list is registered for the filter form in every case. Each row
 * gets an encoded option_id and a modify link on its name column.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using Zalneza.Common.Utils;
using Zalneza.Common.WebAppFramework.Transform;

namespace Zalneza.Common.WebAppFramework
{
	/// <summary>
	/// Summary description for OptionList.
	/// </summary>
	public class OptionList : ListHandlerTemplate
	{
		/// <summary>
		/// Stays 0 when no module restriction applies; nonzero only after Identity parses as a
		/// ushort.
		/// </summary>
		private ushort ModuleId = 0;
		/// <summary>
		/// Stays empty unless the metadata query returns a row.
		/// </summary>
		private	string ModuleName = string.Empty;

		public OptionList() : base()
		{
			Initialize();
		}

		private void Initialize()
		{
			// An Identity that is null, empty or not a ushort (for example "abc" or "70000")
			// leaves ModuleId at 0, so no module lookup happens and no module id is attached to
			// the query.
			ushort.TryParse(this.Identity, out this.ModuleId);
			if(ModuleId > 0)
			{
				QueryModuleMetaData();
				ApplyFilteredBy(ModuleName);
				// The module filter is hidden because the module is already fixed by Identity (and
				// attached below as @ModuleId; a second @ModuleId from the filter fails the call).
				ModifyFilterDisplayType("module_id", "none");
			}
			// The collection name is the request.filter.namespace app setting followed by
			// "module_id". For example, "filter." gives "filter.module_id", and a missing setting
			// gives plain "module_id", because string.Format writes null as empty.
			AppendCollection(new Collection.ModuleCollectionHandler(this.ADataView, string.Format("{0}module_id", ConfigurationManager.AppSettings["request.filter.namespace"])));
			QueryListView();			
		}						

		/// <summary>
		/// Reads only the title of the first row returned. A missing row leaves ModuleName empty,
		/// and errors are logged without being rethrown.
		/// </summary>
		private void QueryModuleMetaData()
		{
			if(ModuleId > 0 && this.ADataView != null)
			{	
				IDbCommand command = ADataView.CreateCommand();
				command.CommandType = CommandType.StoredProcedure;
				command.CommandText = "SP_Acquire_Module_Meta_Data";
				
				Utilities.AttachParam(command, "ModuleId", ModuleId, DbType.UInt16);
				IDataReader reader = null;

				try
				{
					reader = command.ExecuteReader();
					if( reader.Read() )
					{
						// A DBNull title converts to an empty string.
						this.ModuleName = reader["title"].ToString();
					} 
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
		
		public override	string			Render()
		{
			return Render(null);
		}
	
		public override	string			Render(ITransform ATransformer)
		{
			if(IsAuthorized("CONFIG:OPTION_VIEW"))
			{
				return ATransformer != null ? this.Transform(ATransformer) : this.Transform(new HTMLColumnarListTransformer());
			}

			this.Dispose();
			Response.Redirect(this.Redirect);
			return string.Empty;
		}	
		
		private	void	QueryListView()
		{
			if(this.ADataView != null)
			{
				NameValueCollection	encodedIdentities	= new NameValueCollection();
				NameValueCollection	embeddedLinks	= new NameValueCollection();
				NameValueCollection	inlineStyles	= new NameValueCollection();
				
				IDbCommand			command			= ADataView.CreateCommand();
				command.CommandType = CommandType.StoredProcedure;
				command.CommandText = "SP_Acquire_Paginated_Option_List";
				IDataReader			reader			= null;

				AssignFilterParams(command);
				AssignPaginationParams(command);
				AssignOrderByParams(command);

				// Attached only for a nonzero module, so an unrestricted list sends no ModuleId
				// parameter.
				if(ModuleId > 0)
					Utilities.AttachParam(command, "ModuleId", ModuleId, DbType.UInt16);			
			
				try
				{
					reader = command.ExecuteReader();

					while(reader.Read())
					{
						encodedIdentities.Add("option_id", Utilities.Encode(reader["option_id"].ToString()) );
						embeddedLinks.Add("name", ManufactureModifyUrl(this.Type, reader["option_id"]));
						AppendItem(reader, encodedIdentities, embeddedLinks, inlineStyles);
						
						// Add appends to existing keys, so the collections are cleared after each
						// row to keep one row's values from leaking into the next.
						encodedIdentities.Clear();
						embeddedLinks.Clear();
						inlineStyles.Clear();
					} 
					// Moves past the row set before AppendRecordCount reads the count from the
					// command.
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

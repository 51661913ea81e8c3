/*
 * Loads, edits, validates, saves and discards one module record through stored procedures on
 * ADataView, and passes its fields to a template for rendering. Input arrives as a
 * NameValueCollection in Populate, either from a request or from the row that UnPack reads, and
 * Populate ends by pushing the current field values to the template through
 * DispatchDataToTemplate. Pack writes only after IsValid passes; IsValidCustom answers the
 * "namespace:unique" rule with a database query. Pack inserts when ModuleId is 0 and modifies
 * otherwise. Discard reloads the record through UnPack before deleting it, so the undo entry and
 * the journal text use the stored values.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Timers;
using Collection = Zalneza.Common.WebAppFramework.Collection;
using Zalneza.Common.Utils;
using Zalneza.Common.WebAppFramework.Transform;


namespace Zalneza.Common.WebAppFramework
{
	/// <summary>
	/// Summary description for Module.
	/// 
	/// </summary>
	public class Module : DataHandlerTemplate
	{		
		/// <summary>
		/// A ModuleId of 0 marks a record that is not yet stored. For such a record, Pack takes the
		/// insert path and DispatchDataToTemplate picks the insert activity; any other id means
		/// modify.
		/// </summary>
		private	ushort		ModuleId		= 0;
		private	string		Title			= null;
		private	string		Namespace	= null;
		private	string		Description	= null;
		private	string		Page			= null;
		private	ushort		Priority		= 0;
		/// <summary>
		/// The bool fields keep these defaults until a matching key arrives in Populate, and a
		/// present but unparsable value resets them to false.
		/// </summary>
		private	bool			Deleted		= false;
		private bool			Enabled		= true;
		
		
		public Module() : base() { }		
		public override void Dispose() { base.Dispose(); }
		
		/// <summary>
		/// Merges Data into the fields. An absent key leaves its field unchanged, while a present
		/// key overwrites it, so a posted empty title sets Title to "". Description alone ignores
		/// empty values. When Data is null or has no keys, no field changes.
		/// </summary>
		protected override void Populate(NameValueCollection Data)
		{
			if(Data != null && Data.HasKeys() == true)
			{
				
				if(Data["module_id"] != null)
				{
					// TryParse writes 0 when parsing fails. A present but unparsable id such as
					// "abc" or "70000" (above 65535) therefore turns the record into a new one
					// that Pack would insert.
					ushort.TryParse(Data["module_id"], out ModuleId);
				}
				
				Title				= Data["title"] != null ? Data["title"] : Title;
				Namespace		= Data["namespace"] != null ? Data["namespace"] : Namespace;
				Description		= (Data["description"] != null && string.IsNullOrEmpty(Data["description"]) == false) ? Data["description"] : Description;
				Page				= Data["page"] != null ? Data["page"] : Page;
				
				if(Data["priority"] != null)
				{
					// A value such as "-5" or "x" fails to parse and sets Priority to 0, not to
					// its previous value.
					ushort.TryParse(Data["priority"], out Priority);
				}

				if(Data["enabled"] != null)
				{
					// bool.TryParse accepts only "true" or "false" in any letter case. A value
					// like "1" or "on" fails and sets Enabled to false.
					bool.TryParse(Data["enabled"], out Enabled);
				}

				if(Data["deleted"] != null)
				{
					bool.TryParse(Data["deleted"], out Deleted);
				}
			}
			DispatchDataToTemplate();
		}

		/// <summary>
		/// Hands each field to the template under the same key Populate reads, registers the
		/// priority choice list, and sets the activity identity and name. If any of these calls
		/// throws, the calls after it are skipped and the message is logged as SYSTEM:ERROR.
		/// </summary>
		private void DispatchDataToTemplate()
		{
			try
			{
				AssignTemplateValue("module_id"	,ModuleId);
				AssignTemplateValue("title"			,Title);
				AssignTemplateValue("namespace"		,Namespace);
				AssignTemplateValue("description"	,Description);
				AssignTemplateValue("page"			,Page);
				AssignTemplateValue("priority"		,Priority);
				AssignTemplateValue("enabled"		,Enabled);
				AssignTemplateValue("deleted"		,Deleted);

				AppendCollection(new Collection.NumericCollectionHandler("priority", 0, 100, 5));

				AssignActivityIdentity("module_id", ModuleId);
				// ModuleId is unsigned, so "<= 0" means exactly 0. A new record takes the
				// activity.insert app setting and a stored one takes activity.modify; Discard
				// later replaces this with activity.discard.
				AssignCurrentActivity(ModuleId <= 0 ? ConfigurationManager.AppSettings["activity.insert"] : ConfigurationManager.AppSettings["activity.modify"]);
			}
			catch(Exception exception)
			{
				PostEntry("SYSTEM:ERROR", exception.Message, Severity.Error);
			}
		}

		/// <summary>
		/// Builds a lower-cased "name:rule" key. For example, DatumName "Namespace" with Datum
		/// "Unique" gives "namespace:unique", which runs the uniqueness query; every other pair
		/// passes. DatumName and Datum must be non-null because ToLower is called on both.
		/// </summary>
		protected override	bool	IsValidCustom(string DatumName, string Datum, string Value)
		{
			bool	result = true;
			string	validation = string.Format("{0}:{1}", DatumName.ToLower(), Datum.ToLower());
			
			if(validation == "namespace:unique")	result = IsNamespaceUnique();
			return result;
		}

		/// <summary>
		/// Runs the database function with the current ModuleId and Namespace. Any failure counts
		/// as "not unique" and is logged, so validation fails instead of throwing. This includes a
		/// null or DBNull scalar, which the bool cast rejects.
		/// </summary>
		private bool IsNamespaceUnique()
		{
			bool		result		= false;
			IDbCommand	command		= ADataView.CreateCommand();

			command.CommandType = CommandType.Text;
			command.CommandText = "SELECT [dbo].FUNC_Is_Namespace_Unique(@ModuleId, @Namespace)";
			
			Utilities.AttachParam(command, "ModuleId", ModuleId, DbType.UInt16);
			Utilities.AttachParam(command, "Namespace", Namespace, DbType.String);
			
			try
			{
				result = (bool) command.ExecuteScalar();
			}
			catch(Exception exception)
			{
				result = false;
				PostEntry("SYSTEM:ERROR", exception.Message, Severity.Error);
			}
			finally
			{
				if(command != null)
				{
					command.Dispose();
					command = null;
				}
			}
			return result;
		}
	
		public override	string	Render()
		{
			return Render(null);
		}
	
		/// <summary>
		/// Requires the CONFIG:MODULE_VIEW right. With it, the record renders through the given
		/// transformer, or an HTMLFormTransformer when none is given. Without it, the handler is
		/// disposed, the response is redirected to Redirect, and an empty string is returned.
		/// </summary>
		public override	string	Render(ITransform ATransformer)
		{
			if(IsAuthorized("CONFIG:MODULE_VIEW"))
			{
				return ATransformer != null ? this.Transform(ATransformer) : this.Transform(new HTMLFormTransformer());
			}

			this.Dispose();
			Response.Redirect(this.Redirect);
			return string.Empty;
		}	

		/// <summary>
		/// An exception from IsValid is swallowed and leaves result false, so nothing is written
		/// and false is returned. When the write succeeds, Identity holds the record's id on both
		/// paths.
		/// </summary>
		public override bool	Pack()
		{
			bool	result			= false;
			IDbCommand	command		= null;

			try
			{
				result	= this.IsValid();
			}
			catch(Exception){}
			if(result == true)
			{
				command = ADataView.CreateCommand();
				command.CommandType = CommandType.StoredProcedure;

				if(ModuleId <= 0)
				{ 
					command.CommandText = "SP_Insert_Module";
					
					Utilities.AttachParam(command, "Title", Title, DbType.String);
					Utilities.AttachParam(command, "Namespace", Namespace, DbType.String);
					// Description is attached only when it is non-empty, so a null or empty value
					// sends no Description parameter at all.
					if(string.IsNullOrEmpty(Description) == false)	Utilities.AttachParam(command, "Description", Description, DbType.String);
					Utilities.AttachParam(command, "Page", Page, DbType.String);
					Utilities.AttachParam(command, "Priority", Priority, DbType.UInt16);
					Utilities.AttachParam(command, "Enabled", Enabled, DbType.Boolean);

					try
					{
						// The insert procedure's scalar result becomes Identity. A null scalar
						// makes ToString throw, and that is caught the same way as a database
						// error.
						this.Identity = command.ExecuteScalar().ToString();
					}
					catch(Exception exception)
					{
						result = false;
						// Failures become a validation error on the title field, and result turns
						// false, which skips the journal step below.
						this.AppendValidationError("title", exception.Message);
						PostEntry("SYSTEM:ERROR", exception.Message, Severity.Error);
					}

					if(result == true)
					{	
						// The new record is posted as recent before the insert is journaled as a
						// name/value table.
						this.PostRecent();
						PostEntry("CONFIG:INSERTED_MODULE", this.Transform(new HTMLNameValueTableTransformer()));
					}
				}				
				else
				{
					command.CommandText = "SP_Modify_Module";
					
					Utilities.AttachParam(command, "ModuleId", ModuleId, DbType.UInt16);
					Utilities.AttachParam(command, "Title", Title, DbType.String);
					Utilities.AttachParam(command, "Namespace", Namespace, DbType.String);
					if(string.IsNullOrEmpty(Description) == false)	Utilities.AttachParam(command, "Description", Description, DbType.String);
					Utilities.AttachParam(command, "Page", Page, DbType.String);
					Utilities.AttachParam(command, "Priority", Priority, DbType.UInt16);
					Utilities.AttachParam(command, "Enabled", Enabled, DbType.Boolean);
					
					try
					{
						command.ExecuteNonQuery();
						// Identity is set only after the procedure returns without error.
						this.Identity = ModuleId.ToString();
					}
					catch(Exception exception)
					{
						result = false;
						this.AppendValidationError("title", exception.Message);
						PostEntry("SYSTEM:ERROR", exception.Message, Severity.Error);
					}
					
					if(result == true)
					{
						// Undoable updates are assigned first, then the change is journaled
						// through the what-changed transformer.
						this.AssignUndoableUpdates();
						PostEntry("CONFIG:MODIFIED_MODULE", this.Transform(new HTMLWhatChangedTableTransformer()));
					}
				}
			
				// The command is disposed and the module collection is discarded after either
				// branch, including when the database call failed.
				if(command != null)
				{
					command.Dispose();
					command = null;
				}
				DiscardCollection();
			}	
			return result;
		}
		
		/// <summary>
		/// Reads the record whose id is in Identity and feeds its first row to Populate. Returns
		/// false when Identity is empty, when the query throws (fields untouched, error logged), or
		/// when no row comes back.
		/// </summary>
		public override bool	UnPack()
		{
			if(string.IsNullOrEmpty(this.Identity) == false)
			{
				IDbCommand	command			= ADataView.CreateCommand();
				IDataReader	reader			= null;
				NameValueCollection	record	= null;
				
				command.CommandType = CommandType.StoredProcedure;
				command.CommandText = "SP_Acquire_Module";

				Utilities.AttachParam(command, "ModuleId", this.Identity, DbType.UInt16);			
			
				try
				{
					reader = command.ExecuteReader();
					record = ReaderToCollection(reader);
				}
				catch(Exception exception)
				{
					PostEntry("SYSTEM:ERROR", exception.Message, Severity.Error);
					return false;
					
				}
				finally
				{
					// The finally block also runs on the early return false, so the reader and
					// command are released on every path. Here the reader is closed before
					// Populate runs.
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

				// With no row, record is null and Populate only refreshes the template with the
				// current field values; nothing is posted as recent.
				this.Populate(record);
				if(record == null) return false;
				this.PostRecent();
				
				return true;
			}
			return false;
		}

		/// <summary>
		/// Converts only the first row. Columns with an empty name or a DBNull value are left out.
		/// For example, a row whose description is NULL gives no description key, so Populate keeps
		/// the current Description. Returns null for a null reader or an empty result.
		/// </summary>
		private NameValueCollection ReaderToCollection(IDataReader AReader)
		{
			if(AReader != null && AReader.Read() == true)
			{
				NameValueCollection result	= new NameValueCollection();
				string name			= string.Empty;
				object value		= null;
				
				for(int i=0; i < AReader.FieldCount; ++i)
				{
					name	= AReader.GetName(i);
					value	= AReader.GetValue(i);

					if(string.IsNullOrEmpty(name) == false && value != null && value != System.DBNull.Value)
					{
						result.Add(name, value.ToString());
					}
				}
				
				return result;
			}
			return null;
		}	

		/// <summary>
		/// Requires a non-empty Identity and the CONFIG:DISCARD_MODULE right; otherwise nothing
		/// happens and false is returned.
		/// </summary>
		public override bool	Discard()
		{
			if(string.IsNullOrEmpty(this.Identity) == false && IsAuthorized("CONFIG:DISCARD_MODULE"))
			{
				IDbCommand			command		= null;
				string				message		= null;
				System.Collections.Generic.List<string>	undo		= null;
				
				// Reloads the stored values, so the ModuleId and Title used in the undo text below
				// come from the database.
				this.UnPack();
				// Must follow UnPack, because UnPack's Populate call resets the current activity
				// to modify.
				AssignCurrentActivity(ConfigurationManager.AppSettings["activity.discard"]);

				command = ADataView.CreateCommand();
				command.CommandType = CommandType.StoredProcedure;
				command.CommandText = "SP_Discard_Module";

				Utilities.AttachParam(command, "ModuleId", this.Identity, DbType.UInt16);			
			
				try
				{
					command.ExecuteNonQuery();
				}
				catch(Exception exception)
				{
					PostEntry("SYSTEM:ERROR", exception.Message, Severity.Error);
					// A failed discard returns before any undo entry, journal entry or cache
					// clearing.
					return false;
					
				}
				finally
				{
					if(command != null)
					{
						command.Dispose();
						command = null;
					}
				}
				
				// {0} formats this object through ToString, which gives the module Title.
				message	= string.Format("Restore discarded {0} module.", this);
				
				undo = new System.Collections.Generic.List<string>();
				// The undo statement uses the ModuleId reloaded by UnPack.
				undo.Add(string.Format("CALL SP_Restore_Discarded_Module('{0}')", ModuleId));
				
				this.AssignUndoable(message, undo);
				
				PostEntry("CONFIG:DISCARDED_MODULE", this.Transform(new HTMLNameValueTableTransformer()));

				// The module collection and the recent entry are cleared only after the database
				// discard has succeeded.
				DiscardCollection();
				this.DiscardRecent();

				return true;
			}
			return false;
		}
		
		/// <summary>
		/// Builds a ModuleCollectionHandler on the same data view only to call Discard on it, then
		/// disposes it.
		/// </summary>
		private void DiscardCollection()
		{
			Collection.ModuleCollectionHandler		moduleCollection = new Collection.ModuleCollectionHandler(this.ADataView);
				moduleCollection.Discard();
				moduleCollection.Dispose();
		}
		
		/// <summary>
		/// Returns Title, which is null until a title has been populated.
		/// </summary>
		public override string ToString()
		{
			return Title;
		}

	}
}

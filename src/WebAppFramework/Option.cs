/*
 * Loads, edits, validates, saves and discards one option record, which belongs to a module through
 * ModuleId, and passes its fields to a template. Populate merges request or database values into
 * the fields and then pushes them to the template together with a module choice list and a
 * priority choice list. Pack writes only after IsValid passes; IsValidCustom answers the
 * "name:unique" rule with a database query over option id, module id and name. Pack inserts when
 * OptionId is 0 and modifies otherwise. A successful Pack or Discard clears both the cached option
 * collection and the role options collection.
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
	
	public class Option : DataHandlerTemplate
	{		
		/// <summary>
		/// An OptionId of 0 marks an option that is not yet stored. For such an option, Pack
		/// inserts and DispatchDataToTemplate picks the insert activity.
		/// </summary>
		private	ushort		OptionId		= 0;
		/// <summary>
		/// Sent to both write procedures and to the name uniqueness check.
		/// </summary>
		private	ushort		ModuleId		= 0;
		private	string		Name			= null;
		private	string		Module			= null;
		private	string		Title			= null;
		private	string		Description	= null;
		private	string		Page			= null;
		private	string		DataType		= null;
		private	string		LocatorField		= null;
		private	ushort		Priority		= 0;
		private	bool			Visible		= true;
		
		
		public Option() : base() { }		
		public override void Dispose() { base.Dispose(); }

		/// <summary>
		/// An absent key leaves its field unchanged, and a present key overwrites it even when
		/// empty. Description alone ignores empty values. When Data is null or has no keys, no
		/// field changes.
		/// </summary>
		protected override void Populate(NameValueCollection Data)
		{
			if(Data != null && Data.HasKeys() == true)
			{
				
				if(Data["option_id"] != null)
				{
					// A present but unparsable id such as "abc" makes TryParse write 0, so Pack
					// would treat the option as new.
					ushort.TryParse(Data["option_id"], out OptionId);
				}

				if(Data["module_id"] != null)
				{
					ushort.TryParse(Data["module_id"], out ModuleId);
				}

				Name			= Data["name"] != null ? Data["name"] : Name;
				Module			= Data["module"] != null ? Data["module"] : Module;
				Title			= Data["title"] != null ? Data["title"] : Title;
				Description	= (Data["description"] != null && string.IsNullOrEmpty(Data["description"]) == false) ? Data["description"] : Description;
				Page			= Data["page"] != null ? Data["page"] : Page;
				DataType		= Data["data_type"] != null ? Data["data_type"] : DataType;
				LocatorField		= Data["locator_field"] != null ? Data["locator_field"] : LocatorField;
				
				if(Data["priority"] != null)
				{
					ushort.TryParse(Data["priority"], out Priority);
				}

				if(Data["visible"] != null)
				{
					// Only "true" or "false" (any case) parse. Other text such as "1" sets Visible
					// to false.
					bool.TryParse(Data["visible"], out Visible);
				}
			}
			DispatchDataToTemplate();
		}

		/// <summary>
		/// Any exception from these calls skips the calls after it and is logged as SYSTEM:ERROR.
		/// </summary>
		private void DispatchDataToTemplate()
		{
			try
			{
				AssignTemplateValue("option_id"	,OptionId);
				AssignTemplateValue("module_id"	,ModuleId);
				AssignTemplateValue("name"			,Name);
				AssignTemplateValue("module"			,Module);
				AssignTemplateValue("title"			,Title);
				AssignTemplateValue("description"	,Description);
				AssignTemplateValue("page"			,Page);
				AssignTemplateValue("data_type"			,DataType);
				AssignTemplateValue("locator_field"		,LocatorField);
				AssignTemplateValue("priority"		,Priority);
				AssignTemplateValue("visible"		,Visible);

				// Registers the module choice list ahead of the numeric priority list.
				AppendCollection(new Collection.ModuleCollectionHandler(this.ADataView));
				AppendCollection(new Collection.NumericCollectionHandler("priority", 0, 100, 5));
	
				AssignActivityIdentity("option_id", OptionId);
				// OptionId is unsigned, so "<= 0" means exactly 0 and selects the activity.insert
				// app setting. Discard later replaces this with activity.discard.
				AssignCurrentActivity(OptionId <= 0 ? ConfigurationManager.AppSettings["activity.insert"] : ConfigurationManager.AppSettings["activity.modify"]);
			}
			catch(Exception exception)
			{
				PostEntry("SYSTEM:ERROR", exception.Message, Severity.Error);
			}
		}
		
		/// <summary>
		/// Builds a lower-cased key, so "Name" with "Unique" becomes "name:unique" and runs the
		/// uniqueness query; every other pair passes. DatumName and Datum must be non-null because
		/// ToLower is called on both.
		/// </summary>
		protected override	bool	IsValidCustom(string DatumName, string Datum, string Value)
		{
			bool	result = true;
			string	validation = string.Format("{0}:{1}", DatumName.ToLower(), Datum.ToLower());
			
			if(validation == "name:unique")	result = IsOptionNameUnique();
			return result;
		}
		
		
		/// <summary>
		/// Queries the function with the current OptionId, ModuleId and Name. Any failure counts as
		/// "not unique" and is logged, so validation fails instead of throwing. This includes a
		/// null or DBNull result, which the bool cast rejects.
		/// </summary>
		private bool IsOptionNameUnique()
		{
			bool		result		= false;
			IDbCommand	command		= ADataView.CreateCommand();

			command.CommandType = CommandType.Text;
			command.CommandText = "SELECT [dbo].FUNC_Is_Option_Name_Unique(@OptionId, @ModuleId, @Name)";
			
			Utilities.AttachParam(command, "OptionId", OptionId, DbType.UInt32);
			Utilities.AttachParam(command, "ModuleId", ModuleId, DbType.UInt16);
			Utilities.AttachParam(command, "Name", Name, DbType.String);
			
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
		/// Requires the CONFIG:OPTION_VIEW right. It renders through the given transformer, or an
		/// HTMLFormTransformer by default. Otherwise it disposes, redirects and returns an empty
		/// string.
		/// </summary>
		public override	string	Render(ITransform ATransformer)
		{
			if(IsAuthorized("CONFIG:OPTION_VIEW"))
			{
				return ATransformer != null ? this.Transform(ATransformer) : this.Transform(new HTMLFormTransformer());
			}

			this.Dispose();
			Response.Redirect(this.Redirect);
			return string.Empty;
		}	

		/// <summary>
		/// An exception from IsValid is swallowed and leaves result false, so nothing is written.
		/// After a successful write, Identity holds the option id.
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

				if(OptionId <= 0)
				{ 
					command.CommandText = "SP_Insert_Option";
					
					Utilities.AttachParam(command, "ModuleId", ModuleId, DbType.UInt16);
					Utilities.AttachParam(command, "Name", Name, DbType.String);
					Utilities.AttachParam(command, "Title", Title, DbType.String);
					// Description is attached only when non-empty, so a null or empty value sends
					// no Description parameter.
					if(string.IsNullOrEmpty(Description) == false)	Utilities.AttachParam(command, "Description", Description, DbType.String);
					Utilities.AttachParam(command, "Page", Page, DbType.String);
					Utilities.AttachParam(command, "DataType", DataType, DbType.String);
					Utilities.AttachParam(command, "LocatorField", LocatorField, DbType.String);
					Utilities.AttachParam(command, "Priority", Priority, DbType.UInt16);
					Utilities.AttachParam(command, "Visible", Visible, DbType.Boolean);

					try
					{
						// The insert's scalar result becomes Identity. A null scalar makes
						// ToString throw, and that is caught like a database error.
						this.Identity = command.ExecuteScalar().ToString();
					}
					catch(Exception exception)
					{
						result = false;
						// Write failures become a validation error on the module_id field and make
						// result false, which skips journaling.
						this.AppendValidationError("module_id", exception.Message);
						PostEntry("SYSTEM:ERROR", exception.Message, Severity.Error);
					}

					if(result == true)
					{	
						// Posts the new option as recent, then journals it as a name/value table.
						this.PostRecent();
						PostEntry("CONFIG:INSERTED_OPTION", this.Transform(new HTMLNameValueTableTransformer()));
					}
				}				
				else
				{
					command.CommandText = "SP_Modify_Option";
					
					Utilities.AttachParam(command, "OptionId", OptionId, DbType.UInt16);
					Utilities.AttachParam(command, "ModuleId", ModuleId, DbType.UInt16);
					Utilities.AttachParam(command, "Name", Name, DbType.String);
					Utilities.AttachParam(command, "Title", Title, DbType.String);
					if(string.IsNullOrEmpty(Description) == false)	Utilities.AttachParam(command, "Description", Description, DbType.String);
					Utilities.AttachParam(command, "Page", Page, DbType.String);
					Utilities.AttachParam(command, "DataType", DataType, DbType.String);
					Utilities.AttachParam(command, "LocatorField", LocatorField, DbType.String);
					Utilities.AttachParam(command, "Priority", Priority, DbType.UInt16);
					Utilities.AttachParam(command, "Visible", Visible, DbType.Boolean);
					
					try
					{
						command.ExecuteNonQuery();
						this.Identity = OptionId.ToString();
					}
					catch(Exception exception)
					{
						result = false;
						this.AppendValidationError("module_id", exception.Message);
						PostEntry("SYSTEM:ERROR", exception.Message, Severity.Error);
					}
					
					if(result == true)
					{
						// Undoable updates are assigned before the change is journaled with the
						// what-changed transformer.
						this.AssignUndoableUpdates();
						PostEntry("CONFIG:MODIFIED_OPTION", this.Transform(new HTMLWhatChangedTableTransformer()));
					}
				}
			
				// Runs after either branch, whether or not the database call succeeded, so both
				// caches are cleared after every validated attempt.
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
		/// Loads the option whose id is in Identity and populates the fields from the first row.
		/// Returns false for an empty Identity, for a failed query (error logged, fields
		/// untouched), or when no row is found.
		/// </summary>
		public override bool	UnPack()
		{
			if(string.IsNullOrEmpty(this.Identity) == false)
			{
				IDbCommand	command			= ADataView.CreateCommand();
				IDataReader	reader			= null;
				NameValueCollection	record	= null;
				
				command.CommandType = CommandType.StoredProcedure;
				command.CommandText = "SP_Acquire_Option";

				Utilities.AttachParam(command, "OptionId", this.Identity, DbType.UInt16);			
			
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

				// With no row found, record is null and the fields keep their current values;
				// nothing is posted as recent.
				this.Populate(record);
				if(record == null) return false;
				this.PostRecent();
				
				return true;
			}
			return false;
		}

		/// <summary>
		/// Takes only the first row and skips unnamed or DBNull columns. For example, a NULL page
		/// leaves no page key, so Populate keeps the current Page. Returns null for a null reader
		/// or no row.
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
		/// Requires a non-empty Identity and the CONFIG:DISCARD_OPTION right. On success it
		/// journals the reloaded option and clears the caches and the recent entry.
		/// </summary>
		public override bool	Discard()
		{
			if(string.IsNullOrEmpty(this.Identity) == false && IsAuthorized("CONFIG:DISCARD_OPTION"))
			{
				IDbCommand			command		= null;
				
				// Reloads the stored values, so the journal entry below describes the option as it
				// was in the database.
				this.UnPack();
				// Set after UnPack, because UnPack's Populate call resets the activity to modify.
				AssignCurrentActivity(ConfigurationManager.AppSettings["activity.discard"]);

				command = ADataView.CreateCommand();
				command.CommandType = CommandType.StoredProcedure;
				command.CommandText = "SP_Discard_Option";

				Utilities.AttachParam(command, "OptionId", this.Identity, DbType.UInt16);			
			
				try
				{
					command.ExecuteNonQuery();
				}
				catch(Exception exception)
				{
					PostEntry("SYSTEM:ERROR", exception.Message, Severity.Error);
					// A failed discard returns before journaling or clearing any cache.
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
				PostEntry("CONFIG:DISCARDED_OPTION", this.Transform(new HTMLNameValueTableTransformer()));

				DiscardCollection();
				this.DiscardRecent();

				return true;
			}
			return false;
		}
		
		
		private void DiscardCollection()
		{
			// "options" is the id (and cache name) under which Role keeps the option list.
			Zalneza.Common.WebAppFramework.Collection.OptionCollectionHandler		optionCollection = new Zalneza.Common.WebAppFramework.Collection.OptionCollectionHandler(this.ADataView, true, "options");
				optionCollection.Discard();
				optionCollection.Dispose();
			// The role options collection is discarded as well, after the option list.
			Zalneza.Common.WebAppFramework.Collection.RoleOptionsCollectionHandler		roleOptionsCollection = new Zalneza.Common.WebAppFramework.Collection.RoleOptionsCollectionHandler(this.ADataView);
				roleOptionsCollection.Discard();
				roleOptionsCollection.Dispose();
		}		
		
		/// <summary>
		/// Returns Title, which may be null.
		/// </summary>
		public override string ToString()
		{
			return Title;
		}

	}
}

/*
 * Builds the paginated role list as soon as it is constructed and renders it as a column table.
 * QueryListView runs the list procedure with the filter, page and order parameters set by the base
 * class. It then adds one item per row, with an encoded id and the name linked to that role's edit
 * page, and finally reads the record count from the next result set.
 */
using System;
using System.Data;
using System.Collections.Specialized;
using Zalneza.Common.Utils;
using Zalneza.Common.WebAppFramework.Transform;

namespace Zalneza.Common.WebAppFramework
{
    public class RoleList : ListHandlerTemplate
    {
        public RoleList() : base()
        {
            Initialize();
        }

        private void Initialize()
        {
            QueryListView();
        }

        public override string Render()
        {
            return Render(null);
        }

        /// <summary>
        /// A caller without the view permission gets the object disposed, the response redirected
        /// and an empty string back.
        /// </summary>
        public override string Render(ITransform ATransformer)
        {
            if (IsAuthorized("CONFIG:OPTION_GROUP_VIEW"))
            {
                if (ATransformer != null)
                {
                    return Transform(ATransformer);
                }
                else
                {
                    return Transform(new HTMLColumnarListTransformer());
                }
            }
            else
            {
                Dispose();
                Response.Redirect(this.Redirect);
                return string.Empty;
            }
        }

        private void QueryListView()
        {
            if (ADataView != null)
            {
                NameValueCollection EncodedIdentities = new NameValueCollection();
                NameValueCollection EmbeddedLinks = new NameValueCollection();
                NameValueCollection InlineStyles = new NameValueCollection();

                IDbCommand ADBCommand = ADataView.CreateCommand();
                ADBCommand.CommandType = CommandType.StoredProcedure;
                ADBCommand.CommandText = "SP_Acquire_Paginated_Role_List";

                IDataReader AReader = null;

                this.AssignFilterParams(ADBCommand);
                this.AssignPaginationParams(ADBCommand);
                this.AssignOrderByParams(ADBCommand);

                try
                {
                    AReader = ADBCommand.ExecuteReader();
                    // The three collections are cleared after each row so one row's id and link
                    // never carry into the next item.
                    while (AReader.Read())
                    {
                        EncodedIdentities.Add("option_group_id", Utilities.Encode(AReader["option_group_id"].ToString()));
                        EmbeddedLinks.Add("name", ManufactureModifyUrl(Type, new object[] { AReader["option_group_id"] }));

                        AppendItem(AReader, EncodedIdentities, EmbeddedLinks, InlineStyles);

                        EncodedIdentities.Clear();
                        EmbeddedLinks.Clear();
                        InlineStyles.Clear();
                    }
                    // The rows come first; the reader must be moved past them before
                    // AppendRecordCount is called.
                    AReader.NextResult();
                    this.AppendRecordCount(ADBCommand);
                }
                catch (Exception Ex)
                {
                    // A failed query is only journaled, which leaves a list with no items.
                    PostEntry("SYSTEM:ERROR", Ex.Message);
                }
                finally
                {
                    if (AReader != null)
                    {
                        AReader.Close();
                        AReader.Dispose();
                        AReader = null;
                    }
                    if (ADBCommand != null)
                    {
                        ADBCommand.Dispose();
                        ADBCommand = null;
                    }
                }
            }
        }

        public override string ToString()
        {
            return string.Empty;
        }

    }
}

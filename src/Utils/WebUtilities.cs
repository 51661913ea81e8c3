/*
 * Static helpers for web pages: stripping chosen query parameters from a URL, rendering numeric
 * option lists, fetching remote text and shrinking images. The SanitizeURL overloads chain from
 * the current request URL, through three parameter names read from app settings, down to the one
 * that rebuilds the URL.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace Zalneza.Common.Utils
{
	public static class WebUtilities
	{
		public static string SanitizeURL()
		{
			string URL = string.Empty;

			try
			{
				// Any failure, such as having no current HTTP context, leaves the URL empty, and
				// an empty URL is returned unchanged.
				URL = HttpContext.Current.ApplicationInstance.Request.Url.AbsoluteUri;
			}
			catch (Exception)
			{
			}

			return WebUtilities.SanitizeURL( URL );
		}

		public static string SanitizeURL(
			string URL
			)
		{
			// An absent setting gives a null entry, which matches no parameter name.
			return WebUtilities.SanitizeURL(
				URL
				,new string[ ]
				{
					ConfigurationManager.AppSettings[ "request.params.sort" ]
					,ConfigurationManager.AppSettings[ "request.params.page" ]
					,ConfigurationManager.AppSettings[ "request.params.listview" ]
				}
			);
		}

		public static string SanitizeURL(
			string URL
			,params string[ ] NonRepeatableParams
			)
		{
			if ( ( !string.IsNullOrEmpty( URL ) )
				 && ( NonRepeatableParams != null )
				 && ( NonRepeatableParams.Length > 0 ) )
			{
				Uri NewURL = new Uri( URL );

				// pull all parameters out of the request query string
				string[ ] Params = ( NewURL.Query.Length > 1 ? NewURL.Query.Substring( 1 ).Split( '&' ) : new string[ 0 ] );

				// loop through each parameter and store all those that are not in our NonRepeatableParams
				ArrayList KeepParams = new ArrayList();

				foreach ( string ParamNameValue in Params )
				{
					// Parameters without '=' are dropped from the result, not just skipped for
					// matching.
					if ( ParamNameValue.IndexOf( "=" ) < 0 )
						continue;

					string ParamName = ParamNameValue.Substring( 0, ParamNameValue.IndexOf( "=" ) );
					string ParamValue = ParamNameValue.Substring( ParamNameValue.IndexOf( "=" ) + 1 );

					// Names compare case-sensitively and values keep their escaped form.
					if ( ( ParamName.Length > 0 )
						 && ( ParamValue.Length > 0 )
						 && ( Array.IndexOf( NonRepeatableParams, ParamName ) < 0 ) )
					{
						KeepParams.Add( ParamName + "=" + ParamValue );
					} // if ( ( ParamName.Length > 0 ) && ( ParamValue.Length > 0 ) && ( Array.IndexOf( NonRepeatableParams, ParamName ) < 0 ) )
				} // foreach ( string ParamNameValue in Params )

				// reconstruct the URI without the non-repeatable params
				return ( NewURL.GetLeftPart( UriPartial.Path )
				+ ( KeepParams.Count > 0 ? "?" + string.Join( "&", ( string[ ] ) KeepParams.ToArray( typeof( string ) ) ) : string.Empty )
				+ NewURL.Fragment );
			}
			else
				return URL;
		}

		public static string RenderNumericSelection(int CurrentValue, int InclusiveMinValue, int InclusiveMaxValue, int Step)
		{
			return RenderNumericSelection(CurrentValue, InclusiveMinValue, InclusiveMaxValue, Step, null, null);
		}

		public static string RenderNumericSelection(int CurrentValue, int InclusiveMinValue, int InclusiveMaxValue, int Step, string Name)
		{
			return RenderNumericSelection(CurrentValue, InclusiveMinValue, InclusiveMaxValue, Step, Name, null);
		}

		public static string RenderNumericSelection(int CurrentValue, int InclusiveMinValue, int InclusiveMaxValue, int Step, string Name, string ClassName)
		{
			StringBuilder AnSB = new StringBuilder();

			// The class attribute is added only when ClassName is not null.
			ClassName = ( ClassName != null ? " class=\"" + ClassName + "\"" : string.Empty );

			// Without a Name only the option tags are returned, for a select element the caller
			// supplies.
			if ((Name != null) && (Name.Length > 0))
			{
				AnSB.Append("<select id=\"" + Name + "\" name=\"" + Name + "\"" + ClassName + ">");
			}

			// Step must be greater than zero for the loop to end. Example: value 10, range 0 to
			// 20, step 10 gives options 0, 10 and 20, with 10 selected.
			for (int i = InclusiveMinValue; i <= InclusiveMaxValue; i += Step)
			{
				string SelectedElement = (i == CurrentValue ? " selected=\"true\"" : string.Empty);

				AnSB.Append("<option value=\"" + i + "\"" + SelectedElement + ">" + i + "</option>");
			}

			if ((Name != null) && (Name.Length > 0))
			{
				AnSB.Append("</select>");
			}

			return AnSB.ToString();
		}

		public static string QueryRemoteContent(string Url)
		{
			try
			{
				HttpWebRequest AnHttpWebRequest = (HttpWebRequest)WebRequest.Create(Url);
				// Timeout is in milliseconds, so six seconds.
				AnHttpWebRequest.Timeout = 6000;

				// Let's get some content
				using (HttpWebResponse aRemoteResponse = (HttpWebResponse)AnHttpWebRequest.GetResponse())
				{
					Stream aRemoteContent = aRemoteResponse.GetResponseStream();
					String CharacterSet = (aRemoteResponse.CharacterSet ?? string.Empty).Trim();

					// A response that declares no character set is read as US-ASCII.
					if (CharacterSet.Length == 0)
						CharacterSet = "us-ascii";

					return ( new StreamReader( aRemoteContent, Encoding.GetEncoding( CharacterSet ) ).ReadToEnd() );
				}
			}

			catch (Exception exc)
			{
				// Any failure returns the same fixed message text in place of content; an error
				// response is closed first to release it.
				WebException AWebException = exc as WebException;
				if ((AWebException != null) && (AWebException.Response != null))
					AWebException.Response.Close();
				return "No zalneza events found for display.";
			}
		}

		public static Image AssembleThumbImage(ref Image Source, Size MaxSize)
		{
			if (Source != null)
			{
				if ((Source.Width > MaxSize.Width) || (Source.Height > MaxSize.Height))
				{
					// Example: 800x600 into 200x200 gives factors 0.25 and 0.333, and the smaller,
					// 0.25, wins, so the thumbnail is 200x150 and keeps its aspect ratio.
					double WidthScaleFactor = ((Source.Width > 0) ? Convert.ToDouble(MaxSize.Width) / Convert.ToDouble(Source.Width) : 1.0d);
					double HeightScaleFactor = ((Source.Height > 0) ? Convert.ToDouble(MaxSize.Height) / Convert.ToDouble(Source.Height) : 1.0d);
					double ScaleFactor = (WidthScaleFactor <= HeightScaleFactor ? WidthScaleFactor : HeightScaleFactor);

					// Limit the scale factor to 100%; avoid up-scaling artifacts.
					ScaleFactor = ( ScaleFactor > 1.0f ? 1.0f : ScaleFactor );

					int ConstrainedWidth = 0;
					int ConstrainedHeight = 0;

					try
					{
						ConstrainedWidth = Convert.ToInt32(Source.Width * ScaleFactor);
						ConstrainedHeight = Convert.ToInt32(Source.Height * ScaleFactor);
					}

					catch (OverflowException)
					{
						ConstrainedWidth = 0;
						ConstrainedHeight = 0;
					}

					// A very thin image can round to zero: 1000x1 into 100x100 scales to 100x0,
					// and Source is then returned unchanged.
					if ((ConstrainedWidth > 0) && (ConstrainedHeight > 0))
					{
						// The new bitmap belongs to the caller; Source is left as it is, so both
						// may need disposing.
						Bitmap ThumbImage = new Bitmap(ConstrainedWidth, ConstrainedHeight);
						Graphics ImageGraphics = Graphics.FromImage(ThumbImage);
						ImageGraphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
						ImageGraphics.DrawImage(Source, 0, 0, ConstrainedWidth, ConstrainedHeight);
						ImageGraphics.Dispose();

						return ThumbImage;
					}
				}
			}

			// A null Source, or one already within MaxSize, comes back as given.
			return Source;
		}
	}
}

/*
 * Posts a string as UTF-8 with a given content type and extra headers through HttpWebRequest. It
 * returns the response body only when the status is 200, and null for other success codes such as
 * 201. Any failure, including an HTTP error raised by GetResponse, is rethrown as a plain
 * Exception carrying only the original message.
 */
using System.Collections.Specialized;
using System.Net;
using System.Text;

namespace SoltaVo.Standard;
public class MyXmlHttpRequest
{
    public static string? XmlHttpRequest(string urlString, string xmlContent, string ContentType, NameValueCollection headers)
    {
        string? strReturn = null;
        HttpWebRequest? objRequest = null;
        HttpWebResponse? httpResponse = null;

        objRequest = (HttpWebRequest)WebRequest.Create(urlString);
        try
        {

            byte[] bytes = Encoding.UTF8.GetBytes(xmlContent);

            objRequest.Method = "POST";
            // ContentLength must be set from the byte count before the request stream is written.
            objRequest.ContentLength = bytes.Length;
            objRequest.ContentType = ContentType;

            objRequest.Headers.Add(headers);

            using (var stream = objRequest.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Close();
            }

            httpResponse = (HttpWebResponse)objRequest.GetResponse();

            if (httpResponse!.StatusCode == HttpStatusCode.OK)
            {
                using (var stream = httpResponse.GetResponseStream())
                {
                    using (var reader = new StreamReader(stream))
                    {
                        strReturn = reader.ReadToEnd();
                    }
                }
            }
            httpResponse.Close();
        }
        catch (WebException ex)
        {
            throw new Exception(ex.Message);
        }
        catch (Exception ex)
        {
            throw new Exception(ex.Message);
        }
        finally
        {
            // Closes the response even when reading throws.
            httpResponse?.Close();
            httpResponse = null;
            objRequest = null;
        }
        return strReturn;
    }


}

/*
 * Provides two blocking HTTP POST helpers built on HttpWebRequest. ProcessRequest sends a
 * form-urlencoded body and returns the response decoded as UTF-8; Updater uses it for the version
 * check. HttpUploadFile sends form fields and one file as multipart/form-data. It reports
 * percentage progress through a BackgroundWorker and stops when that worker's cancellation is
 * pending.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Melrivik.AutoUpdater
{
    public class VELLELINHttpRequest
    {
        /// <summary>
        /// post类型请求
        /// </summary>
        public static string ProcessRequest(string url, string strPostData)
        {
            HttpWebRequest httpReq = (HttpWebRequest)WebRequest.Create(url);
            Encoding encoding = Encoding.UTF8;

            // The data is encoded as ASCII, so it must already be URL-encoded; each non-ASCII
            // character becomes '?'.
            byte[] bytes = Encoding.ASCII.GetBytes(strPostData);
            string result = string.Empty;

            httpReq.Method = "POST";
            httpReq.ContentType = "application/x-www-form-urlencoded";

            // ContentLength must equal the bytes written below, or the request fails.
            httpReq.ContentLength = bytes.Length;

            using (Stream reqStream = httpReq.GetRequestStream())
            {
                reqStream.Write(bytes, 0, bytes.Length);
                reqStream.Close();
            }
            // GetResponse throws WebException for error status codes, so failures reach the caller
            // instead of returning a body.
            using (HttpWebResponse rsp = (HttpWebResponse)httpReq.GetResponse())
            {
                using (StreamReader readStream = new StreamReader((rsp.GetResponseStream()), encoding))
                {
                    // Always decoded as UTF-8, whatever charset the response declares.
                    result = readStream.ReadToEnd();
                }
            }
            return result;
        }

        /// <summary>
        /// 文件上传
        /// </summary>
        /// <param name="bw">进度提示</param>
        public static string HttpUploadFile(string url, string file, string paramName, NameValueCollection nvc, BackgroundWorker bw)
        {

            string result = string.Empty;

            // The boundary comes from the current tick count in hex, which makes a clash with the
            // body content unlikely.
            string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
            byte[] boundarybytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");

            HttpWebRequest wr = (HttpWebRequest)WebRequest.Create(url);
            wr.ContentType = "multipart/form-data; boundary=" + boundary;
            wr.Method = "POST";
            wr.KeepAlive = true;
            wr.Credentials = System.Net.CredentialCache.DefaultCredentials;

            string formdataTemplate = "Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";

            FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read);
            string headerTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\nContent-Type: application/octet-stream\r\n\r\n";
            // The filename sent is the full path passed in file.
            string header = string.Format(headerTemplate, paramName, file);
            byte[] headerbytes = System.Text.Encoding.UTF8.GetBytes(header);
            byte[] endboundarybytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
            // The length is fixed before any writing. It counts the file bytes, the file header,
            // one leading boundary and the closing boundary, plus one boundary and one formatted
            // item for each field. Both loops format and encode items identically, so the total
            // matches what is written.
            wr.ContentLength = fs.Length + headerbytes.Length + boundarybytes.Length + endboundarybytes.Length;
            foreach (string key in nvc.Keys)
            {
                wr.ContentLength += boundarybytes.Length;
                string formitem = string.Format(formdataTemplate, key, nvc[key]);
                byte[] formitembytes = System.Text.Encoding.UTF8.GetBytes(formitem);
                wr.ContentLength += formitembytes.Length;
            }


            // Fields are written first, then the file part, then the closing boundary.
            Stream rs = wr.GetRequestStream();

            foreach (string key in nvc.Keys)
            {
                rs.Write(boundarybytes, 0, boundarybytes.Length);
                string formitem = string.Format(formdataTemplate, key, nvc[key]);
                byte[] formitembytes = System.Text.Encoding.UTF8.GetBytes(formitem);
                rs.Write(formitembytes, 0, formitembytes.Length);
            }

            rs.Write(boundarybytes, 0, boundarybytes.Length);
            rs.Write(headerbytes, 0, headerbytes.Length);
            byte[] buffer = new byte[4096];
            int bytesRead = 0;
            long totalRead = 0;
            int percent = 0;
            bw.WorkerReportsProgress = true;

            while ((bytesRead = fs.Read(buffer, 0, buffer.Length)) != 0)//当每次读取的数据大于0时，
            {
                totalRead += bytesRead;
                // Progress is reported only when the whole percentage rises. For example, a
                // 10,000-byte file read in 4096-byte chunks reports 40, 81, then 100. An empty
                // file never enters the loop, so no division by zero occurs.
                if ((int)(totalRead * 100 / fs.Length) > percent)
                {
                    percent = (int)(totalRead * 100 / fs.Length);
                    bw.ReportProgress(percent);
                }

                rs.Write(buffer, 0, bytesRead);

                // Checked after each chunk is written; on cancellation it closes the file, aborts
                // the request and returns an empty string.
                if (bw.CancellationPending) { fs.Close(); wr.Abort(); return ""; }
            }


            fs.Close();
            rs.Write(endboundarybytes, 0, endboundarybytes.Length);
            rs.Close();
            WebResponse ws = null;

            // Any failure while getting or reading the response is swallowed and result stays
            // empty, so callers see a failed upload as an empty reply.
            try
            {
                ws = wr.GetResponse();
                Stream st = ws.GetResponseStream();
                StreamReader reader = new StreamReader(st);
                result = reader.ReadToEnd();
                ws.Close();
            }
            catch (Exception)
            {
                if (ws != null)
                {
                    ws.Close();
                    ws = null;
                }
            }
            finally
            {
                wr = null;
            }
            return result;
        }
    }
}

/*
 * Turns exceptions from the download client into short Spanish messages of the form "code -
 * text.". A WebException is mapped by its status alone. Any other exception is unwrapped to its
 * innermost cause, logged to a daily text file, and matched by searching its message for HTTP
 * status digits. A message containing 400 returns the server's own Detail text instead of a table
 * entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace IxreNex.SATWS.CfdiDownload.Utilities
{
    public static class ExceptionManager
    {
        /// <summary>
        /// Keys are the codes GetErrorMessage accepts; any other key throws KeyNotFoundException.
        /// </summary>
        private static Dictionary<int, string> _errors = new Dictionary<int, string>
            {
                {404, "No se pudo establecer la comunicación, verifique que tenga conexión con Internet"},
                {401, "El Token ha caducado o no es válido. Intente de nuevo"},
                {500, "El servicio no esta disponible inténtelo mas tarde"},
                {600, "El servicio no esta disponible inténtelo mas tarde"},
                {601, "No se pudo procesar la solicitud, @code@ - @error@"}
            };

        public static string ManageException(WebException ex)
        {
            switch (ex.Status)
            {
                // An unknown error is treated as a lost connection and reported with the 404 text.
                case WebExceptionStatus.UnknownError:
                    return GetErrorMessage(404);
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.Timeout:
                case WebExceptionStatus.RequestCanceled:
                case WebExceptionStatus.ConnectFailure:
                    return GetErrorMessage(600);
                case WebExceptionStatus.ProtocolError:
                    if (ex.Response != null)
                    {
                        var httpStatusCode = ((HttpWebResponse)ex.Response).StatusCode;
                        // A 403 Forbidden response is reported with the expired-token message for
                        // 401.
                        if (httpStatusCode == HttpStatusCode.Forbidden)
                        {
                            return GetErrorMessage(401);
                        }
                        return GetErrorMessage(600);
                    }
                    return GetErrorMessage(600);
                default:
                    return GetErrorMessage(600);
            }

        }

        public static string ManageException(Exception ex, string extraInfo)
        {
            if (ex.InnerException != null)
            {
                // Recursion reaches the innermost exception, so an AggregateException from
                // Task.Result is reported by its real cause.
                return ManageException(ex.InnerException, extraInfo);
            }
            if (ex.Message != null)
            {
                Log(ex.Message, extraInfo);
                // Plain substring tests, so the order decides ties: a message containing both
                // "400" and "500" gets the 400 handling, and any number containing these digits,
                // such as 4001, also matches.
                if (ex.Message.Contains("400"))
                {
                    return GetErrorMessageDetail(ex.Message);
                }

                if (ex.Message.Contains("404"))
                {
                    return GetErrorMessage(404);
                }
                if (ex.Message.Contains("401"))
                {
                    return GetErrorMessage(401);
                }
                if (ex.Message.Contains("500"))
                {
                    return GetErrorMessage(500);
                }
                // A message with none of the codes falls back to the connection message.
                return GetErrorMessage(404);
            }
            else
            {
                return GetErrorMessage(600);
            }

        }

        private static string GetErrorMessage(int code)
        {
            // For example, code 500 yields "500 - El servicio no esta disponible inténtelo mas
            // tarde.".
            return string.Format("{0} - {1}.", code, _errors[code]);
        }

        private static string GetErrorMessageDetail(string message)
        {
            // Takes the text between Detail":" and the next quote; a message containing
            // {"Detail":"RFC no valido"} returns RFC no valido. An escaped quote inside the detail
            // cuts it short.
            var detailStart = message.IndexOf("Detail\":\"");
            if (detailStart < 0)
            {
                return GetErrorMessage(404);
            }
            message = message.Substring(detailStart + "Detail\":\"".Length);
            var detailEnd = message.IndexOf("\"");
            if (detailEnd < 0)
            {
                return GetErrorMessage(404);
            }
            return message.Substring(0, detailEnd);
        }


        private static void Log(string message, string extraInfo)
        {
            var RUTA_BITACORA = @"C:\DescargasCfdi\Bitacoras servicios";
            DirectoryInfo dir = new DirectoryInfo(RUTA_BITACORA);
            if (!dir.Exists)
            {
                dir.Create();
            }

            // One file per calendar day, named from the local date as yyyyMMdd.
            string archivo = RUTA_BITACORA + "\\service_log_" + DateTime.Now.ToString("yyyyMMdd") + ".txt";
            try
            {

                // hh is a 12-hour clock with no AM/PM marker.
                message = $"{DateTime.Now.ToString("yyyy-MM-dd:hh-mm-ss")} - {message}";
                message += "\r\nExtra Info: " + extraInfo;
                // The leading line break separates the new entry from the previous one in the same
                // file.
                if (File.Exists(archivo))
                    File.AppendAllText(archivo, "\r\n" + message);
                else
                    File.WriteAllText(archivo, message);
            }
            catch (Exception)
            {
                // Write failures propagate out of ManageException, so the caller gets the I/O
                // error instead of a mapped message.
                throw;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Text;
using TORLANEX.PublicApiDemoForm.Models;

using Newtonsoft.Json;
using JsonPrettyPrinterPlus;

namespace TORLANEX.PublicApiDemoForm
{
    /// <summary>
    /// Static helpers that send requests synchronously by blocking on the HttpClient tasks.
    /// </summary>
    public class CallHelper
    {
        /// <summary>
        /// Send Http message 
        /// </summary>
        /// <param name="message"></param>
        /// <param name="client"></param>
        /// <returns></returns>
        public static object SendHttpMessage(HttpMessage message, HttpClient client, Func<string, bool, object> resultProcessor)
        {
            if(string.IsNullOrWhiteSpace(message.Url))
            {
                throw new Exception("The request URL is not set");
            }

            // if request Body is not set we will use Get
            HttpMethod method = string.IsNullOrEmpty(message.RequestBody)
                ? HttpMethod.Get
                : HttpMethod.Post;

            // A relative or malformed URL throws here, before the try block.
            HttpRequestMessage requestMsg = new HttpRequestMessage(method, new Uri(message.Url, UriKind.Absolute));

            // A whitespace-only body is still non-empty, so it is sent as a POST with that text as
            // JSON.
            if (method == HttpMethod.Post)
            {
                requestMsg.Content = new StringContent(message.RequestBody, Encoding.UTF8, "application/json");
            }

            foreach (var header in message.RequestHeaders)
            {
                // Headers.Add validates names; content headers such as Content-Type throw here,
                // outside the try block.
                requestMsg.Headers.Add(header.HeaderTitle, header.HeaderValue);
            }

            // save result of the call
            HttpResponseMessage respMessage = null;
            string respString = string.Empty;

            try
            {
                // Blocking on Result wraps send failures in an AggregateException, which is why
                // that type is the one caught below.
                respMessage = client.SendAsync(requestMsg).Result;

                respString = respMessage.Content.ReadAsStringAsync().Result;

                message.Response = respString.PrettyPrintJson();


                // status code needs to be int else ... error ... see:
                // http://stackoverflow.com/questions/15039200/combine-int-and-string-in-one-line-using-c-sharp
                message.Messages = (int) respMessage.StatusCode + " " + respMessage.StatusCode;
                // RunDate changes only when a response arrived.
                message.RunDate = DateTime.Now;
            }
            // I had to write this code as several times I received an exception stating
            // System.Net.Http.HttpRequestException: An error occurred while sending the request or 
            // requestMsg.Content is null
            catch (AggregateException ae)
            {
                // Handle returns true for every inner exception, so no network failure leaves this
                // method; the reason goes into Messages, respMessage stays null and the result
                // processor is skipped.
                ae.Handle(ex =>
                {
                    string exceptionMessage = $"Exception processing http call: '{ex.Message}'!";

                    // check for inner exception
                    var exInner = ex.InnerException;

                    while (exInner != null)
                    {
                        exceptionMessage += $"\r\n\t{exInner.Message}";

                        exInner = exInner.InnerException;
                    }

                    message.Messages = exceptionMessage;

                    return true;
                });
            }

            // allow caller to post-process results
            object postedResult = respMessage != null ? resultProcessor?.Invoke(respString, respMessage.IsSuccessStatusCode) : null;

            // Null when the call failed or no processor was given.
            return postedResult;
        }

        /// <summary>
        /// Unlike other methods this one is almost like a strongly types method in the API. So we can theoreticlaly
        /// process the client specific info
        /// </summary>
        /// <param name="client"></param>
        /// <param name="baseUrl">'https://.../api/'</param>
        /// <param name="userName">user e-mail</param>
        /// <param name="pw">password</param>
        /// <returns></returns>
        public static AuthToken SendAuthenticationMessage(HttpClient client, string baseUrl, string userName, string pw)
        {
            AuthToken token = new AuthToken();

            try
            {
                string url = $"{baseUrl}logon/getauthenticationtoken?email={Uri.EscapeDataString(userName ?? string.Empty)}&password={Uri.EscapeDataString(pw ?? string.Empty)}";

                HttpRequestMessage requestMsg = new HttpRequestMessage(HttpMethod.Get, new Uri(url, UriKind.Absolute));

                var respMessage = client.SendAsync(requestMsg).Result;

                if (respMessage.IsSuccessStatusCode)
                {
                    var respString = respMessage.Content.ReadAsStringAsync().Result;

                    // Json.NET turns nested objects into ExpandoObject and arrays into
                    // List<object>, which lets the dynamic member access and the List<object>
                    // casts below work.
                    dynamic respObject = JsonConvert.DeserializeObject<ExpandoObject>(respString);

                    token.Token = (string) respObject.Data.Token;
                    // Json.NET parses ISO-style date strings into DateTime by default, so this
                    // cast expects such a string in Data.Expires.
                    token.Expires = (DateTime) respObject.Data.Expires;
                }
                else
                {
                    var respString = respMessage.Content.ReadAsStringAsync().Result;

                    dynamic respObject = JsonConvert.DeserializeObject<ExpandoObject>(respString);

                    // The error body must carry IsError; a missing member throws a binder
                    // exception, which the AggregateException catch does not handle.
                    if (respObject.IsError)
                    {
                        var errors = (List<object>) respObject.Errors;

                        dynamic firsError = errors.FirstOrDefault();

                        if (firsError != null)
                        {
                            token.AuthResultMessage = string.Format("Error code: {0}, Auth error: '{1}'", firsError.Code, firsError.Message);
                        }
                    }
                }
            }
            catch (AggregateException ae)
            {
                ae.Handle(ex =>
                {
                    string exceptionMessage = $"Exception processing http call: '{ex.Message}'!";

                    // check for inner exception
                    var exInner = ex.InnerException;

                    while (exInner != null)
                    {
                        exceptionMessage += $"\r\n\t{exInner.Message}";

                        exInner = exInner.InnerException;
                    }

                    // Appending to a null string yields just the new text, so the first failure
                    // needs no initial value.
                    token.AuthResultMessage += exceptionMessage;

                    return true;
                });
            }

            // Token and Expires stay at their defaults unless the call succeeded.
            return token;
        }

        /// <summary>
        /// Throws only when IsError is set and at least one error is listed.
        /// </summary>
        public static void ThrowErrorFromResult(dynamic responseData)
        {
            if (responseData.IsError)
            {
                dynamic firsError = ((List<object>)responseData.Errors).FirstOrDefault();
                if (firsError != null)
                {
                    throw new Exception(string.Format("Error code: {0}, error description: {1}", firsError.Code, firsError.Message));
                }
            }
        }
    }
}

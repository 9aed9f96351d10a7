/*
 * Models one HTTP call for a data-bound form: its URL, method, JSON body, headers, response text,
 * messages and run time. Each property setter raises PropertyChanged through OnPropertyChanged, so
 * bound controls refresh on every change. A new instance starts with a default query URL, a
 * pretty-printed sample body and three header rows with titles but no values. Clone builds an
 * independent copy, including fresh header objects.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using JsonPrettyPrinterPlus;
using TORLANEX.PublicApiDemoForm.Annotations;

namespace TORLANEX.PublicApiDemoForm.Models
{
    public class HttpMessage : INotifyPropertyChanged
    {
        private string requestBody;
        private string response;
        private string messages;
        private string url;
        private DateTime runDate;
        private string methodType;
        /// <summary>
        /// The constructor replaces this initial list, so the three default headers are what a new
        /// instance holds.
        /// </summary>
        private readonly BindingList<RequestHeader> requestHeaders = new BindingList<RequestHeader>();

        public HttpMessage()
        {
            Url = "http://localhost:1900/api/PublicApi/GetEntityListByQuery";
            RequestBody =
                @"{ ""EntityType"": ""Ticket"", ""Page"": 1, ""PageSize"": 15 }".PrettyPrintJson();
            requestHeaders = new BindingList<RequestHeader>()
            {
                new RequestHeader() { HeaderTitle = "Authentication-Token"},
                new RequestHeader() { HeaderTitle = "CultureName"},
                new RequestHeader() { HeaderTitle = "LanguageId"}
            };
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public BindingList<RequestHeader> RequestHeaders
        {
            get { return requestHeaders; }
        }

        public string RequestBody
        {
            // Null reads back as an empty string, so Clone copies a null body as empty.
            get { return requestBody ?? string.Empty; }
            set
            {
                requestBody = value;
                OnPropertyChanged();
            }
        }

        public string Response
        {
            get { return response; }
            set
            {
                response = value;
                OnPropertyChanged();
            }
        }

        public string Messages
        {
            get { return messages; }
            set
            {
                messages = value;
                OnPropertyChanged();
            }
        }

        public string Url
        {
            get { return url; }
            set
            {
                url = value;
                OnPropertyChanged();
            }
        }

        public string MethodType
        {
            get { return methodType; }
            set
            {
                methodType = value;
                OnPropertyChanged();
            }
        }

        public DateTime RunDate
        {
            get { return runDate; }
            set
            {
                runDate = value;
                OnPropertyChanged();
            }
        }


        /// <summary>
        /// Uri throws when Url is null or not absolute. Only the query part is shown: for the
        /// default URL, which has no query, the text reads "[date]  - messages".
        /// </summary>
        public override string ToString()
        {
            Uri uri = new Uri(Url);

            return $"[{runDate}] {uri.Query} - {Messages}";
        }

        public HttpMessage Clone()
        {
            // The initializer runs after the constructor, so these values overwrite its defaults.
            var message = new HttpMessage()
            {
                Messages = Messages,
                MethodType = MethodType,
                RequestBody = RequestBody,
                RunDate = RunDate,
                Response = Response,
                Url = Url
            };
            // Drops the three default header rows before the originals are copied in.
            message.RequestHeaders.Clear();
            foreach (var header in RequestHeaders)
            {

                // New RequestHeader objects keep edits to the clone's headers from reaching this
                // message.
                message.RequestHeaders.Add(new RequestHeader()
                {
                    HeaderTitle = header.HeaderTitle,
                    HeaderValue = header.HeaderValue
                });
            }

            return message;
        }

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copying to a local keeps a subscriber that unsubscribes after the null check from
            // causing a null call.
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

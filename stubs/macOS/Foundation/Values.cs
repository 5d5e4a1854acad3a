// Stand-in for macOS Foundation (no macOS here): the value types (strings, numbers, dates, URLs, errors) this project uses.
using System;
using System.Globalization;

namespace Foundation
{
    public class NSString : NSObject
    {
        readonly string _value;

        public NSString(string str)
        {
            if (str == null)
            {
                throw new ArgumentNullException(nameof(str));
            }

            _value = str;
        }

        public override string ToString()
        {
            return _value;
        }

        public override bool Equals(object obj)
        {
            var other = obj as NSString;
            return other != null && other._value == _value;
        }

        public override int GetHashCode()
        {
            return _value.GetHashCode();
        }

        public static implicit operator string(NSString str)
        {
            return str == null ? null : str._value;
        }
    }

    public class NSNumber : NSObject
    {
        readonly double _value;

        public NSNumber(double value)
        {
            _value = value;
        }

        public NSNumber(bool value)
        {
            _value = value ? 1 : 0;
        }

        public override string ToString()
        {
            return _value.ToString(CultureInfo.InvariantCulture);
        }

        public override bool Equals(object obj)
        {
            var other = obj as NSNumber;
            return other != null && other._value == _value;
        }

        public override int GetHashCode()
        {
            return _value.GetHashCode();
        }
    }

    public class NSDate : NSObject
    {
        readonly DateTime _utc;

        NSDate(DateTime utc)
        {
            _utc = utc;
        }

        public static NSDate DistantPast
        {
            get { return new NSDate(DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc)); }
        }

        public static explicit operator DateTime(NSDate date)
        {
            return date._utc;
        }

        public override string ToString()
        {
            return _utc.ToString("yyyy-MM-dd HH:mm:ss +0000", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Holds no bytes in this stub, unlike Foundation's NSData, which carries its content and
    /// length.
    /// </summary>
    public class NSData : NSObject
    {
    }

    public class NSError : NSObject
    {
        public static readonly NSString NSUrlErrorDomain = new NSString("NSURLErrorDomain");
        public static readonly NSString CocoaErrorDomain = new NSString("NSCocoaErrorDomain");

        public NSError(NSString domain, nint code, NSDictionary userInfo)
        {
            Domain = domain;
            Code = code;
            UserInfo = userInfo ?? new NSDictionary();
        }

        public string Domain { get; private set; }
        public nint Code { get; private set; }
        public NSDictionary UserInfo { get; private set; }

        public string LocalizedDescription
        {
            get
            {
                var description = UserInfo["NSLocalizedDescription"];
                return description != null ? description.ToString() : "The operation couldn't be completed. (" + Domain + " error " + Code + ".)";
            }
        }

        public override string ToString()
        {
            return "Error Domain=" + Domain + " Code=" + Code + " \"" + LocalizedDescription + "\"";
        }
    }

    public class NSUrl : NSObject
    {
        readonly string _absoluteString;

        public NSUrl(string urlString)
        {
            if (urlString == null)
            {
                throw new ArgumentNullException(nameof(urlString));
            }

            _absoluteString = urlString;
        }

        public static NSUrl FromFilename(string url)
        {
            return new NSUrl(new Uri(System.IO.Path.GetFullPath(url)).AbsoluteUri);
        }

        public string AbsoluteString
        {
            get { return _absoluteString; }
        }

        public NSUrl AbsoluteUrl
        {
            get { return this; }
        }

        public string Host
        {
            get
            {
                var uri = ToUri();
                return uri == null ? null : uri.Host;
            }
        }

        public string Path
        {
            get
            {
                var uri = ToUri();
                if (uri == null)
                {
                    return null;
                }

                return uri.IsFile ? uri.LocalPath : Uri.UnescapeDataString(uri.AbsolutePath);
            }
        }

        internal Uri ToUri()
        {
            Uri uri;
            return Uri.TryCreate(_absoluteString, UriKind.Absolute, out uri) ? uri : null;
        }

        public override string ToString()
        {
            return _absoluteString;
        }

        public override bool Equals(object obj)
        {
            var other = obj as NSUrl;
            return other != null && other._absoluteString == _absoluteString;
        }

        public override int GetHashCode()
        {
            return _absoluteString.GetHashCode();
        }
    }

    public class NSUrlRequest : NSObject
    {
        public NSUrlRequest(NSUrl url)
        {
            Url = url;
        }

        public NSUrl Url { get; private set; }

        public string HttpMethod
        {
            get { return "GET"; }
        }
    }

    public class NSUrlResponse : NSObject
    {
        internal NSUrlResponse(NSUrl url, string mimeType, long expectedContentLength, string suggestedFilename)
        {
            Url = url;
            MimeType = mimeType;
            ExpectedContentLength = expectedContentLength;
            SuggestedFilename = string.IsNullOrEmpty(suggestedFilename) ? NameFromUrl(url) : suggestedFilename;
        }

        public NSUrl Url { get; private set; }
        public string MimeType { get; private set; }
        public long ExpectedContentLength { get; private set; }
        public string SuggestedFilename { get; private set; }

        static string NameFromUrl(NSUrl url)
        {
            var path = url == null ? null : url.Path;
            var name = string.IsNullOrEmpty(path) ? null : System.IO.Path.GetFileName(path.TrimEnd('/'));
            return string.IsNullOrEmpty(name) ? "Unknown" : name;
        }
    }

    public class NSHttpUrlResponse : NSUrlResponse
    {
        internal NSHttpUrlResponse(NSUrl url, nint statusCode, string mimeType, long expectedContentLength, string suggestedFilename)
            : base(url, mimeType, expectedContentLength, suggestedFilename)
        {
            StatusCode = statusCode;
        }

        public nint StatusCode { get; private set; }
    }
}

// Stand-in for DocuWare's .NET client library (DocuWare.Services.Http): a download's answer.
using System.Net.Http.Headers;

namespace DocuWare.Services.Http
{
    public class DeserializedHttpResponse<T>
    {
        public DeserializedHttpResponse(bool isSuccessStatusCode, T content, HttpContentHeaders contentHeaders)
        {
            IsSuccessStatusCode = isSuccessStatusCode;
            Content = content;
            ContentHeaders = contentHeaders;
        }

        public bool IsSuccessStatusCode { get; }
        public T Content { get; }
        public HttpContentHeaders ContentHeaders { get; }
    }
}

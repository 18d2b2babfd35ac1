using System;
using System.Net;

namespace PhotoCollector
{
    /// <summary>
    /// WebClient that remembers the final address of its last response, after any redirects. The
    /// caller can compare it with a plugin's not-found address.
    /// </summary>
    public class RedirectWebClient: WebClient
    {
        #region Private fields

        private Uri _responseUri;

        #endregion

        #region Public properties

        /// <summary>
        /// Адрес, возвращаемый ссылкой. Помогает понять, удалось ли скачать страницу, или её не существует
        /// </summary>
        public Uri ResponseUri
        {
            get
            {
                return _responseUri;
            }
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// Получает ответ стороннего сервера, используется, чтобы получить его ReponseUri
        /// </summary>
        /// <param name="request">Запрос, посланный серверу</param>
        /// <returns>Ответ, пришедший от сервера</returns>
        protected override WebResponse GetWebResponse(WebRequest request)
        {
            try
            {
                WebResponse response = base.GetWebResponse(request);

                // Set only when a response arrives. A failed request leaves the previous value.
                _responseUri = response.ResponseUri;

                return response;
            }
            catch
            {
                throw;
            }
        }

        #endregion
    }
}

using AldeLix.Services.Auth;
using System;
using Maw.Domain.Core;
using AldeLix.DraroLio.Util.Exceptions;

namespace AldeLix.Services.Auth
{
    /// <summary>
    /// Persists the token model in "auth.json" and gives access to it only while it is unexpired.
    /// </summary>
    public class TokenManager : JSONActions<TokenModel>
    {
        protected override string ConfigFilename => "auth.json";
        /// <summary>
        /// Returns null when no token is stored. An expired token is deleted from disk on first
        /// read, so later reads find nothing.
        /// </summary>
        public string Token
        {
            get
            {
                var tokenModel = ReadToken();
                if (tokenModel == null) return null;
                // The comparison is against local time, to match how ExpiresAt is set at login.
                if (DateTime.Now <= tokenModel.ExpiresAt)
                    return tokenModel.AccessToken;
                ClearToken();
                return null;
            }
        }
        public void RefreshToken(TokenModel target)
        {
            WriteInstance(target);
        }
        public void ClearToken()
        {
            DeleteFile();
        }

        // private
        private TokenModel ReadToken()
        {
            return ReadInstance();
        }

        /// <summary>
        ///     Создает новый экземпляр класса TokenManager и возвращает его токен
        ///     Вызывает UnAuthorized сообщение в случае его отсуствия
        /// </summary>
        public static string GetTokenOrThrowIfNull()
        {
            var token = new TokenManager().Token;
            if (token == null)
            {
                throw new UnauthorizedResponseException(Maw.Domain.Core.Constants.Desktop.ExceptionMessagesDesktopConstants
                    .MissingToken);
            }
            return token;
        }
    }
}

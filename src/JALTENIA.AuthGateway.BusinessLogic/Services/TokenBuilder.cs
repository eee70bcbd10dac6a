/*
 * Builds a signed JWT for a session. It carries the subject, session id, identity id and key id,
 * plus a project id claim when one is given, with a fixed audience and no expiry. Signing
 * credentials come from IJwtService. If building or writing the token throws, the key is
 * regenerated and the attempt is made once more, and a second failure is rethrown.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Threading.Tasks;
using JALTENIA.AuthGateway.BusinessLogic.Services.Interfaces;
using JALTENIA.AuthGateway.Interfaces;
using Microsoft.IdentityModel.Tokens;

namespace JALTENIA.AuthGateway.BusinessLogic.Services
{

    public class TokenBuilder : ITokenBuilder
    {
        private readonly IJwtService _jwtService;
        public TokenBuilder(IJwtService jwtService)
        {
            _jwtService = jwtService;
        }
        public async Task<string> BuildTokenAsync(string issuer, string username, Guid identityId, Guid? projectId, Guid keyId, Guid sessionId)
        {
            var claims = new List<Claim>()
            {
                new Claim("sub", username),
                new Claim("sid", sessionId.ToString()),
                new Claim("JALTENIA.IdentityId", identityId.ToString()),
                new Claim("JALTENIA.KeyId", keyId.ToString()),

            };
            if (projectId != null)
            {
                claims.Add(new Claim("JALTENIA.ProjectId", projectId.Value.ToString()));
            }
            var tokenHandler = new JwtSecurityTokenHandler();
            // Allows two attempts in total. After the first failure count is 1, so the loop
            // retries. After the second failure count is 0, so the exception is rethrown.
            int count = 2;
            while (count > 0)
            {
                count--;
                try
                {
                    // Credentials are fetched inside the loop so that the retry signs with the key
                    // produced by RegenerateKey.
                    var signingCredentials = await _jwtService.GetCurrentSigningCredentials();
                    var token = new JwtSecurityToken(issuer, "JALTENIA", claims, expires: null, signingCredentials: signingCredentials);


                    return tokenHandler.WriteToken(token);
                }
                catch (Exception ex)
                {
                    // The failure details are written to standard output before the key is
                    // regenerated.
                    Console.WriteLine($"--------------------------------------------------");
                    Console.WriteLine($"{ex.Message}");
                    Console.WriteLine($"{ex.StackTrace}");
                    Console.WriteLine($"--------------------------------------------------");
                    Console.WriteLine($"Flushing key and retrying");
                    await _jwtService.RegenerateKey();
                    if (count == 0) throw;
                }
            }
            return null;
        }
    }
}

/*
 * Public session view: the session id and the time it is valid until.
 */
using System;

namespace JALTENIA.AuthGateway.BusinessLogic.Dtos.Public
{
    public class PublicSessionDto
    {
        public Guid Id { get; set; }
        public DateTimeOffset ValidTo { get; set; }
    }
}

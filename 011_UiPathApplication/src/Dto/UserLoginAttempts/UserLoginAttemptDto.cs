/*
 * One login attempt: when it happened, the client's address, name and browser, and the login
 * result; UserId is nullable, so an attempt need not match a user.
 */
using System;
using System.Collections.Generic;
using Abp.Application.Services.Dto;
using Abp.Authorization.Users;

namespace UiPath.Application.Dto.UserLoginAttempts
{
    public class UserLoginAttemptDto : EntityDto<long>
    {
        public DateTime CreationTime { get; set; }

        public string ClientIpAddress { get; set; }

        public string ClientName { get; set; }

        public string BrowserInfo { get; set; }

        public AbpLoginResultType Result { get; set; }

        public long? UserId { get; set; }
    }
}

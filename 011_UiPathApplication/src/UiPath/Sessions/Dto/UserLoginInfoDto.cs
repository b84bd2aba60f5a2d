/*
 * The signed-in user's name, surname, user name and email; AutoMapFrom lets AutoMapper fill it
 * from a UiUser by matching property names.
 */
using System;
using System.Collections.Generic;
using Abp.Application.Services.Dto;
using Abp.AutoMapper;
using UiPath.Core.Model.Users;

namespace UiPath.Sessions.Dto
{
    [AutoMapFrom(typeof(UiUser))]
    public class UserLoginInfoDto : EntityDto<long>
    {
        public string Name { get; set; }

        public string Surname { get; set; }

        public string UserName { get; set; }

        public string EmailAddress { get; set; }
    }
}

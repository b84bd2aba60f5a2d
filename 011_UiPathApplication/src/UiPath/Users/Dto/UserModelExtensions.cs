using UiPath.Application.Dto.Factory;
using UiPath.Core.Model.Users;
using UiPath.Core.Users.Dto;

namespace UiPath.Users.Dto
{
    /// <summary>
    /// The user mappings of the model factory, called on the user or the DTO.
    /// </summary>
    public static class UserModelExtensions
    {
        public static UiUser Parse(this UserDto userDto, UiUser oldUserPoco = null) => ModelFactory.Parse(userDto, oldUserPoco);

        public static UserDto CreateModelFor(this UiUser user) => ModelFactory.CreateModelFor(user);
    }
}

/*
 * Sets ProcessKey and ProcessVersion, inherited from ReleaseDto, to empty strings on construction
 * so they start non-null.
 */
using UiPath.Application.Dto.Releases;



namespace UiPath.Application.Dto
{
    public class SimpleReleaseDto : ReleaseDto
    {
        public SimpleReleaseDto()
        {
            ProcessKey = string.Empty;
            ProcessVersion = string.Empty;
        }
    }
}

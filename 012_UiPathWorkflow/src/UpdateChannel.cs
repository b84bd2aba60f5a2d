/*
 * Release channels an update service can follow: Stable, Beta or Test.
 */
namespace UiPath.Workflow
{
    public enum UpdateChannel
    {
        Stable,

        Beta,
        
        Test
    }
}

// The namespace the migration steps import; none of them calls anything from it yet.
namespace UiPath.Migration.Migrations.Utilities
{
}

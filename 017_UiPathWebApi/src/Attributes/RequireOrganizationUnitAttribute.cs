/*
 * Data-less marker attribute; only its presence on a target matters.
 */
using System;

namespace UiPath.WebApi.Attributes
{
	public class RequireOrganizationUnitAttribute : Attribute
	{
		public RequireOrganizationUnitAttribute() { }
	}
}

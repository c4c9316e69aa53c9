/*
 * Classifies a group as having no category, inputs or outputs.
 */
namespace RSMinerve.DB
{
	public enum GroupCategoryEnum
	{
		None=0,
		Inputs=1,
		Outputs=2
	}
}

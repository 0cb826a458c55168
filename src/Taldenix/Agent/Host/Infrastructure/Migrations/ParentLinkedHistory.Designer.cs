using Microsoft.EntityFrameworkCore.Metadata;

namespace Taldenix.Agent.Host.Infrastructure.Migrations;

public partial class ParentLinkedHistory
{
    /// <summary>The tables Up rebuilds take their shape from the model that the next migration records.</summary>
    public override IModel TargetModel => new ConversationOwnerInputs().TargetModel;
}

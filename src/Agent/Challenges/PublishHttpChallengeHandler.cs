/*
 * Sends a PublishHttpChallengeCommand to the writer and reports the outcome as one step, named for
 * whether the challenge was published or removed.
 */
using ControlPlane.Core.Commands;

namespace Agent.Challenges;

/// <summary>Publishes an http-01 challenge under the command's webroot, or removes it when <c>Remove</c> is set.</summary>
public sealed class PublishHttpChallengeHandler
{
    private readonly IHttpChallengeWriter writer;

    public PublishHttpChallengeHandler(IHttpChallengeWriter writer) => this.writer = writer;

    public async Task<AgentCommandResult> HandleAsync(PublishHttpChallengeCommand cmd, CancellationToken ct)
    {
        var step = cmd.Remove ? "RemoveHttpChallenge" : "PublishHttpChallenge";
        try
        {
            if (cmd.Remove)
                await writer.RemoveAsync(cmd.WebrootPath, cmd.Token, ct);
            else
                await writer.PublishAsync(cmd.WebrootPath, cmd.Token, cmd.KeyAuthorization, ct);
        }
        catch (ArgumentException ex)
        {
            // Only ArgumentException, such as the writer's rejection of a non-base64url token,
            // becomes a failed result; any other exception propagates.
            return AgentCommandResult.Fail(ex.Message, new AgentStepResult(step, false));
        }
        // Both publish and remove pass the token along with the successful step.
        return AgentCommandResult.Ok(new AgentStepResult(step, true, cmd.Token));
    }
}

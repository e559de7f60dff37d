namespace KelvinFights.Logic;

// How much of the look reaches the head and the chest in each state.
public static class LookGate
{
    public static void Weights(LookState state, float blockingShare, out float head, out float chest)
    {
        switch (state)
        {
            case LookState.Free:
                head = 1f;
                chest = 1f;
                break;
            case LookState.Striking:
                // The head only; the chest stays with the strike.
                head = 1f;
                chest = 0f;
                break;
            case LookState.Blocking:
                // The blocking share is clamped to [0, 1].
                head = blockingShare < 0f ? 0f : blockingShare > 1f ? 1f : blockingShare;
                chest = 0f;
                break;
            // Any other state gives no look at all.
            default:
                head = 0f;
                chest = 0f;
                break;
        }
    }
}

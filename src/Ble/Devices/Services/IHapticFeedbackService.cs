using System.Threading.Tasks;

namespace Ble.Devices.Services
{
    /// <summary>
    /// Road surfaces that haptic devices can render.
    /// </summary>
    public enum RoadFeel
    {
        Smooth,
        CrossTrainer,
        CattleGrid,
        WoodBeams,
        WoodBoards,
        CobblestonesHard,
        CobblestonesSoft,
        Brick,
        ConcretePlates,
        Belgian
    }

    /// <summary>
    /// Which side plays a haptic pattern. Both is 0, the pan used when the caller chooses none.
    /// </summary>
    public enum HapticPan
    {
        Both = 0,
        Left,
        Right
    }

    internal interface IHapticFeedbackService
    {
        Task SetRoadFeel(RoadFeel surface, byte intensity, float speed);
        Task SetHapticFeedback(short feedbackValue, HapticPan pan);
    }
}

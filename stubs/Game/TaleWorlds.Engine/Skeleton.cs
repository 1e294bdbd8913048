// Stand-in for the game's API: an entity's animated skeleton; it holds the animation and its
// progress on each channel, nothing is animated.
using System.Collections.Generic;

namespace TaleWorlds.Engine
{
    public class Skeleton
    {
        private readonly Dictionary<int, int> _animationIndices = new Dictionary<int, int>();
        private readonly Dictionary<int, float> _animationParameters = new Dictionary<int, float>();

        public void SetAnimationAtChannel(int animationIndex, int channelNo, float animationSpeedMultiplier = 1f, float blendInPeriod = -1f, float startProgress = 0f)
        {
            _animationIndices[channelNo] = animationIndex;
            _animationParameters[channelNo] = startProgress;
        }

        public void SetAnimationParameterAtChannel(int channelNo, float parameter)
        {
            _animationParameters[channelNo] = parameter;
        }

        public int GetAnimationIndexAtChannel(int channelNo)
        {
            return _animationIndices.TryGetValue(channelNo, out int index) ? index : -1;
        }

        public float GetAnimationParameterAtChannel(int channelNo)
        {
            return _animationParameters.TryGetValue(channelNo, out float parameter) ? parameter : 0f;
        }

        public void ForceUpdateBoneFrames()
        {
        }
    }
}

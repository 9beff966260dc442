/*
 * Gives an animated value at a time, boxed; ItemValue loads it through TryLoadFromAnimation.
 */
namespace Galvolia.Animation;

public interface IKeyFrameAnimation
{
    object? Interpolate(MediaTime time);
}

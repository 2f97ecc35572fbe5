/*
 * Two playback timing modes; Compatible is zero, so it is the default.
 */
namespace Syravel.Modern.Domain;

public enum PlaybackTimingMode {
    Compatible = 0,

    Accurate = 1,
}

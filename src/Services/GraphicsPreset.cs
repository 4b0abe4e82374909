/*
 * Four graphics preset levels, declared from Potato up to High.
 */
namespace BeldeMex.Services;

public enum GraphicsPreset
{
    Potato,

    Low,

    Medium,

    High,
}

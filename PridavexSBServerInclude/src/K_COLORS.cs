/*
 * Names a fixed set of colours, each mapped to an explicit integer value.
 */
namespace Pridavex.SB.ServerInclude {

    /// <summary>
    /// Each value is set explicitly, so adding or reordering members keeps existing numbers
    /// unchanged.
    /// </summary>
    public enum K_COLORS {
        K_BLUE = 3368652,
        K_YELLOW = 16763904,
        K_RED = 10027008,
        K_GREEN = 3407667,
        K_DARK_BLUE = 13209,
        K_PEACH = 16737843,
        K_LIGHT_BLUE = 3381759,
        K_VIOLET = 10027161,
        K_GREEN_BEIGE = 10066278,
        K_GREY = 10066329,
        K_TEAL = 3381657,
        K_BEIGE = 13421721,
        K_GREEN_DUSTY_PURPLE = 10053273,
        K_ORANGE = 16737792,
        K_BROWN = 6710784,
        K_PINK = 16751052,
        K_GRASS = 10079385,
    }
}

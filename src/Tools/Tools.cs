/*
 * Option sets for the collage, compress and hide tools.
 */
namespace Wheel.Tools;

public enum CollageLayout { Grid, Row, Column, Featured }
public enum CompressFormat { Same, Jpg, Webp }
public enum HideStyle { Blur, Pixelate, BlackBox }

/*
 * Whether printed pages exit face up or face down, or unconfirmed.
 */
namespace PrintSplitter.Domain;

public enum OutputFace
{
    Unconfirmed = 0,
    FaceUp = 1,
    FaceDown = 2
}

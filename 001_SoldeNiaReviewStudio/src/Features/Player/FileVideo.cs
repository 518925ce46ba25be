/*
 * Video input for a file, where Play simply calls Start and Duration can be set only inside the
 * class.
 */
using MPLATFORMLib;

namespace SoldeNia.ReviewStudio.Features.Player;

public class FileVideo : VideoInput
{
    private MFileClass? fileClass;
    public void Play()
    {
        Start(); 
    }

    public TimeSpan Duration { get; private set; }
}

/*
 * Maps a student's reading level to an on/off flag for each of nine learning modules, using 1 for
 * on and 0 for off.
 */
namespace Odyssey.WebAPI.Services.Domain;

public static class DefaultModuleActivationService
{
    public static Dictionary<string, int> GetDefaultActivation(int readingLevel)
    {
        // Every module starts off, so the returned dictionary always has all nine keys.
        var activations = new Dictionary<string, int>
        {
            ["WORD"]     = 0,
            ["GRAMMAR"]  = 0,
            ["SYNTAX"]   = 0,
            ["READING"]  = 0,
            ["READING2"] = 0,
            ["LISTENING"]= 0,
            ["SPEAKING"] = 0,
            ["WRITING"]  = 0,
            ["PHONICS"]  = 0
        };

        // Levels 2, 3 and 4 share one set of modules. Any other value, including negatives and
        // levels above 9, falls into the default set.
        switch (readingLevel)
        {
            case 0:  // 미취학 (Reading_0)
                activations["WORD"]     = 1;
                activations["SPEAKING"] = 1;
                activations["PHONICS"]  = 1;
                break;

            case 1:  // 초등저학년 (Reading_1Plus)
                activations["WORD"]    = 1;
                activations["GRAMMAR"] = 1;
                activations["READING"] = 1;
                activations["SPEAKING"]= 1;
                break;

            // Adds SYNTAX and WRITING on top of the level 1 modules.
            case 2:  // 초등고학년 (Reading_2 → Level 2,3,4)
            case 3:
            case 4:
                activations["WORD"]    = 1;
                activations["GRAMMAR"] = 1;
                activations["SYNTAX"]  = 1;
                activations["READING"] = 1;
                activations["WRITING"] = 1;
                activations["SPEAKING"]= 1;
                break;

            // Here READING2 replaces WRITING. PHONICS and LISTENING stay off at every level except
            // that PHONICS is on for level 0.
            default:  // 중등 이상 (Level 5~9)
                activations["WORD"]     = 1;
                activations["GRAMMAR"]  = 1;
                activations["SYNTAX"]   = 1;
                activations["READING"]  = 1;
                activations["READING2"] = 1;
                activations["SPEAKING"] = 1;
                break;
        }

        return activations;
    }
}

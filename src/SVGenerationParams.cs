/*
 * Serializable generation parameters extended with settable lists of storage files and output
 * files.
 */
using System;
using System.Collections.Generic;
using Vector.CANalyzer.TypeLibGenerator;

namespace Vector.CANoe.TypeLibGenerator
{
    [Serializable]
    public class SVGenerationParams : GenerationParams
    {
        public List<String> StorageFiles { get; set; }
        public List<String> OutputFiles { get; set; }
    }
}

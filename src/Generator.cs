/*
 * Builds .NET type-library assemblies, either from system variable files or from parameter and
 * control variable databases, on top of the inherited generator base. The public entry points hand
 * off to two internal pipelines. The parameter pipeline opens every database into one shared scope
 * and emits all of its sets into a single output assembly. The system variable pipeline reads all
 * files into one namespace tree, tags each variable with its file's index as client handle, and
 * builds one assembly for each selected file that is out of date. Both pipelines pair output names
 * with inputs by list position, turn errors collected in AppMessages into an exception, map
 * cancellation to Canceled, and return Failure when nothing was built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Vector.CANalyzer.TypeLibGenerator;
using Vector.CANoe.SystemVariables;
using Vector.CANoe.SystemVariables.Persistency;
using System.Collections;
using ParamAccess = Vector.CANoe.TypeLibGenerator.ParamServerAccess;

namespace Vector.CANoe.TypeLibGenerator
{
    /// <summary>
    /// Swaps in this namespace's AssemblyGenerator and adds parameter-database and multi-file
    /// system variable generation, using the inherited ForceGeneration, progress reporting and
    /// compile support.
    /// </summary>
    public class Generator : Vector.CANalyzer.TypeLibGenerator.Generator
    {
        public Generator(IMessageHandler messageHandler)
            : base(messageHandler)
        {
        }

        /// <summary>
        /// Returns true if the type library has to be built
        /// </summary>
        /// <param name="svStorageFiles">List of the system variable files to check</param>
        /// <param name="outputFiles">List of the outputfiles; this argument is optional</param>
        /// <returns>true=generation is necessary for at least one of the files; false=no generation necessary</returns>
        public bool IsLibraryGenerationNecessary (IList<string> svStorageFiles, IList<string> outputFiles)
        {
            // ForceGeneration skips every up-to-date check.
            if (this.ForceGeneration)
            {
                return true;
            }

            // Output names pair with storage files by index, so a null or shorter output list
            // leaves the remaining files without an explicit output name. Stops at the first file
            // that needs rebuilding, and an empty storage list returns false.
            for (int n = 0; n < svStorageFiles.Count; ++n)
            {
                DatabaseInformation info = new DatabaseInformation();
                info.File = svStorageFiles[n];
                if (outputFiles != null && n < outputFiles.Count)
                {
                    info.OutputFileName = outputFiles[n];
                }
                if (IsGenerationNecessary(info))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Generates a type library from the given system variables and writes it to the given files.
        /// </summary>
        /// <param name="storageFiles">List of the system variables to generate typelibraries for</param>
        /// <param name="outputFilePath">Fullname of the file to write typelibraries to</param>
        /// <returns>GenerationResult: Success, Failure or Canceled</returns>
        public GenerationResult GenerateParamsTypeLibraries(IList<string> storageFiles, string outputFilePath)
        {
            // All storage files go into the one assembly at outputFilePath.
            return DoGenerateParamsTypeLibraries(storageFiles, outputFilePath);
        }

        /// <summary>
        /// Generates a type library from the given system variables and writes it to the given files.
        /// </summary>
        /// <param name="storageFiles">List of the system variables to generate typelibraries for</param>
        /// <param name="outputFiles">List of the files to write typelibraries to</param>
        /// <returns>GenerationResult: Success, Failure or Canceled</returns>
        public GenerationResult GenerateSVTypeLibrariesEx(IList<string> storageFiles, IList<string> outputFiles)
        {
            // outputFiles may be null or shorter than storageFiles, and files without an output
            // name fall back to a name derived from the source file.
            return DoGenerateSVTypeLibraries(storageFiles, outputFiles, SysVarGenType.SystemVariables);
        }

        /// <summary>
        /// Generates Primary type library from the given system variables and writes it to the given files.
        /// </summary>
        /// <param name="generateFiles">List of the system variables to generate typelibraries for</param>
        /// <param name="storageFiles">List of the system variables to be embedded in the typelibrary</param>
        /// <param name="outputFiles">List of the files to write typelibraries to</param>
        /// <returns>GenerationResult: Success, Failure or Canceled</returns>
        public GenerationResult GeneratePrimarySVTypeLibraries(IList<string> generateFiles, IList<string> storageFiles,
            IList<string> outputFiles, SysVarGenType sysVarGenType)
        {
            // Assemblies are built only for generateFiles, but storageFiles are read as well; the
            // two lists are merged before generation.
            return DoGenerateSVTypeLibraries2Lists(generateFiles, storageFiles, outputFiles, sysVarGenType);
        }

        /// <summary>
        /// Generates a type library from the given system variables and writes it to the given files.
        /// </summary>
        /// <param name="storageFiles">List of the system variables to generate typelibraries for</param>
        /// <returns>bool: True if generation was successful; false otherwise</returns>
        public bool GenerateSVTypeLibraries(IList<string> storageFiles)
        {
            // Both Canceled and Failure become false, and exceptions from generation still
            // propagate to the caller.
            return GenerateSVTypeLibrariesEx(storageFiles, null) == GenerationResult.Success;
        }

        /// <summary>
        /// Generates a type library from the given system variables.
        /// </summary>
        /// <param name="sourceFile">Test system variables file</param>
        /// <param name="outputFile">Generated type library</param>
        /// <returns>GenerationResult: Success, Failure or Canceled</returns>
        public GenerationResult GenerateTestSysVarTypeLibrary(string sourceFile, string outputFile)
        {
            // Wraps the single source and output in one-element lists, so the shared pipeline
            // pairs them at index 0 and uses the test variant of the generation type.
            IList<string> sourceFiles = new List<string>();
            sourceFiles.Add(sourceFile);

            IList<string> outputFiles = new List<string>();
            outputFiles.Add(outputFile);

            return this.DoGenerateSVTypeLibraries(sourceFiles, outputFiles, SysVarGenType.TestSystemVariables);
        }

        /// <summary>
        /// Always reports environment variables as present, overriding the base class answer.
        /// </summary>
        protected override bool HasEnvironmentVariables()
        {
            return true;
        }

        internal GenerationResult DoGenerateParamsTypeLibraries(IList<string> storageFiles, string outputFilePath)
        {
            bool typeLibGenerated = false;
            ProgressEventArgs progressArgs = new ProgressEventArgs(0);
            progressArgs.Message = "Initializing";
            InformOfProgress(progressArgs);
            try
            {
                // The up-to-date check covers all storage files against the one output path, so
                // either every database is regenerated into the assembly or none is.
                if (ForceGeneration || IsGenerationNecessary(storageFiles, outputFilePath))
                {
                    NrOfFiles = storageFiles.Count;
                    CurrentFileNr = 0;

                    // Init sits inside the try, so the Free in the finally block runs on every
                    // exit, including a failure while opening a database.
                    ParamAccess.Init();
                    Vector.ParameterServer.IParameterDB paramDb = null;
                    Vector.ParameterServer.ICtrlVarDB ctrlvarDb = null;

                    // The cast relies on the CreateAssemblyGenerator override returning this
                    // namespace's AssemblyGenerator.
                    using (AssemblyGenerator asmGen = (AssemblyGenerator)CreateAssemblyGenerator(outputFilePath, this.DotNetVersion))
                    {
                        foreach (String file in storageFiles)
                        {
                            // Every listed file must exist. A missing one aborts the whole run,
                            // and because it is a GeneratorException the catch below rethrows it
                            // unchanged.
                            if (!System.IO.File.Exists(file))
                            {
                                throw new GeneratorException("database file not found: '" + file + "'.");
                            }
                            // The extension check ignores case. '.vparam' files open as parameter
                            // databases and every other extension opens as a control variable
                            // database, all loading into the shared ParamScope that the type
                            // generation below reads.
                            if (System.IO.Path.GetExtension(file).ToLower() == ".vparam")
                            {
                                Vector.ParameterServer.OpenDBResult open = ParamAccess.ParamScope.OpenParameterDB(file, ref paramDb);
                                if (open != Vector.ParameterServer.OpenDBResult.kOpenDBDone)
                                {
                                    // The database reference is passed by ref and reused across
                                    // files, so the error text comes from it when it is set and
                                    // otherwise from a fixed message.
                                    string error = (paramDb != null) ? paramDb.GetFormattedErrorString(1) : "Parameter database not loaded.";
                                    throw new GeneratorException("Could not open parameter database: '" + file + "': " + error);
                                }
                            }
                            else
                            {
                                Vector.ParameterServer.OpenDBResult open = ParamAccess.ParamScope.OpenCtrlVarDB(file, ref ctrlvarDb);
                                if (open != Vector.ParameterServer.OpenDBResult.kOpenDBDone)
                                {
                                    string error = (ctrlvarDb != null) ? ctrlvarDb.GetFormattedErrorString(1) : "Control variable database not loaded.";
                                    throw new GeneratorException("Could not open control variable database: '" + file + "': " + error);
                                }
                            }
                        }
                        // The base exception type is declared before the type that derives from
                        // it.
                        asmGen.CreateException("ParameterTypeLibException", "Exception");
                        asmGen.CreateException("SelectorAccessException", "ParameterTypeLibException");

                        // Each call emits one category of the combined scope and restarts the
                        // progress counter, so sub-process progress rises toward 75 percent once
                        // for each of the five categories.
                        GenerateParamTypes<Vector.ParameterServer.IControlVariableSet, Vector.ParameterServer.IControlVariable>(ParamAccess.ParamScope.ControlVariables, ParamAccess.ParamScope.ControlVariables.Count, "ControlVariables", asmGen);

                        GenerateParamTypes<Vector.ParameterServer.IParameterSet, Vector.ParameterServer.IParameter>(ParamAccess.ParamScope.Parameters, ParamAccess.ParamScope.Parameters.Count, "Parameters", asmGen);

                        GenerateParamTypes<Vector.ParameterServer.IParameterListSet, Vector.ParameterServer.IParameterList>(ParamAccess.ParamScope.ParameterLists, ParamAccess.ParamScope.ParameterLists.Count, "ParameterLists", asmGen);

                        GenerateParamTypes<Vector.ParameterServer.IParameterStructSet, Vector.ParameterServer.IParameterStruct>(ParamAccess.ParamScope.ParameterStructs, ParamAccess.ParamScope.ParameterStructs.Count, "ParameterStructs", asmGen);

                        GenerateParamTypes<Vector.ParameterServer.IParameterStructListSet, Vector.ParameterServer.IParameterStructList>(ParamAccess.ParamScope.ParameterStructLists, ParamAccess.ParamScope.ParameterStructLists.Count, "ParameterStructLists", asmGen);

                        string[] dependencies;
                        // FinishGeneration yields the source file to compile and the assemblies it
                        // depends on.
                        string file2compile = asmGen.FinishGeneration(out dependencies);
                        this.CompileAssembly(file2compile, dependencies);
                    }
                    // The ID is built from the same storage files and output path that the
                    // up-to-date check uses, and it is written after the assembly has been
                    // compiled and the generator disposed.
                    GeneratorBase.WriteGenerationID(outputFilePath, GetGenerationID(storageFiles, outputFilePath));

                    SubProcessProgressChanged(100.0f, outputFilePath);

                    typeLibGenerated = true;
                    CurrentFileNr++;
                }

                // Completion is reported even when the assembly was up to date and nothing was
                // built.
                progressArgs = new ProgressEventArgs(100);
                progressArgs.Message = outputFilePath;
                InformOfProgress(progressArgs);

                // Errors collected in AppMessages during the run become an exception here, even
                // when no exception was thrown along the way.
                if (AppMessages.Instance.HasErrors)
                {
                    throw new GenerationParserException(AppMessages.Instance.ErrorCounter);
                }
            }
            catch (GenerationCanceledException)
            {
                // Cancellation becomes a result value instead of an exception, and Free still runs
                // in the finally block.
                return GenerationResult.Canceled;
            }
            catch (GeneratorException)
            {
                throw;
            }
            catch (Exception e)
            {
                // Any other exception is wrapped, so callers only see GeneratorException, with the
                // original kept as the inner exception.
                throw new GeneratorException(e.Message, e);
            }
            finally
            {
                ParamAccess.Free();
            }

            // typeLibGenerated stays false when the library was already up to date, so a skipped
            // run returns Failure.
            if (!typeLibGenerated)
            {
                return GenerationResult.Failure;
            }
            return GenerationResult.Success;
        }

        internal GenerationResult DoGenerateSVTypeLibraries(IList<string> storageFiles,
                                                        IList<string> outputFiles,
                                                        SysVarGenType sysVarGenType)
        {
            // The same list serves as both the files to build and the files to read, so every file
            // is a candidate for generation.
            return DoGeneratePrimarySVTypeLibrariesAllFiles(storageFiles, storageFiles, outputFiles, sysVarGenType);
        }

        internal GenerationResult DoGenerateSVTypeLibraries2Lists(IList<string> generateFiles, 
                                                        IList<string> storageFiles,
                                                        IList<string> outputFiles,
                                                        SysVarGenType sysVarGenType)
        {
            // Union keeps the first occurrence of each name in order, generateFiles first, and
            // drops duplicates using case-sensitive string comparison. Output names pair by
            // position in this merged list: generateFiles [a, b] and storageFiles [b, c] give [a,
            // b, c], and outputFiles[2] pairs with c.
            List<string> allFiles = generateFiles.Union(storageFiles).ToList();

            return DoGeneratePrimarySVTypeLibrariesAllFiles(generateFiles, allFiles,  outputFiles, sysVarGenType);
        }

        internal GenerationResult DoGeneratePrimarySVTypeLibrariesAllFiles(IList<string> generateFiles, 
                                                        IList<string> allFiles,
                                                        IList<string> outputFiles,
                                                        SysVarGenType sysVarGenType)
        {
            bool typeLibGenerated = false;

            ProgressEventArgs progressArgs = new ProgressEventArgs(0)
                { Message = "Initializing" };

            try
            {
                InformOfProgress(progressArgs);

                List<DatabaseInformation> svInfosToGenerate = new List<DatabaseInformation>();
                // Flags, by position in allFiles, the files that get an assembly. These indices
                // match the client handles assigned below.
                bool[] svInfosActive = new bool[allFiles.Count];

                for (int n = 0; n < allFiles.Count; ++n)
                {
                    var info = new DatabaseInformation
                    {
                        File = allFiles[n]
                    };

                    if (outputFiles != null && n < outputFiles.Count)
                    {
                        info.OutputFileName = outputFiles[n];
                    }

                    // A file is built only when it is out of date or forced, and also listed in
                    // generateFiles. The other files are still read into the shared tree.
                    if (ForceGeneration || IsGenerationNecessary(info))
                    {
                        if (generateFiles.Contains(allFiles[n]))
                        {
                            svInfosToGenerate.Add(info);
                            svInfosActive[n] = true;
                        }
                    }
                    else
                    {
                        svInfosActive[n] = false;
                    }
                }

                // The progress file count covers only the files that will actually be built.
                NrOfFiles = svInfosToGenerate.Count;
                CurrentFileNr = 0;

                string[] filenames = new string[allFiles.Count];
                allFiles.CopyTo(filenames, 0);

                // Each file's client handle is its index in allFiles, which is how variables in
                // the merged tree are traced back to their source file.
                int[] clientHandles = new int[allFiles.Count];

                for (int clientHandle = 0; clientHandle < allFiles.Count; ++clientHandle)
                    clientHandles[clientHandle] = clientHandle;

                // All files are read in one call into a single namespace tree, and that whole tree
                // is passed to every generation as allVariables.
                INamespace allNss = SystemVariablesReader.ReadFiles(filenames, clientHandles);

                // svInfosToGenerate was filled in increasing allFiles order, so this counter walks
                // it in step with the active handles. With flags [true, false, true], handles 0
                // and 2 use entries 0 and 1.
                int index = 0;

                for (int clientHandle = 0; clientHandle < allFiles.Count; ++clientHandle)
                {
                    if (svInfosActive[clientHandle])
                    {
                        this.GenerateTypeLibrary(svInfosToGenerate[index], allNss, clientHandle, sysVarGenType, this.DotNetVersion);
                        typeLibGenerated = true;
                        CurrentFileNr++;
                        index++;
                    }
                }

                if (AppMessages.Instance.HasErrors)
                {
                    throw new GenerationParserException(AppMessages.Instance.ErrorCounter);
                }
            }
            catch (GenerationCanceledException)
            {
                return GenerationResult.Canceled;
            }
            catch (SVPersistencyException e)
            {
                // Persistency errors from reading the files are wrapped like any other failure,
                // with the original kept as the inner exception.
                throw new GeneratorException(e.Message, e);
            }
            catch (GeneratorException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new GeneratorException(e.Message, e);
            }

            // Failure when no file was both out of date and selected, including when generateFiles
            // is empty.
            if (!typeLibGenerated)
            {
                return GenerationResult.Failure;
            }
            return GenerationResult.Success;
        }

        /// <summary>
        /// Returns this namespace's AssemblyGenerator, which every cast to AssemblyGenerator in
        /// this class depends on.
        /// </summary>
        protected override Vector.CANalyzer.TypeLibGenerator.AssemblyGenerator CreateAssemblyGenerator(string outputFile, DotNetVersionType dotnetVersion)
        {
            return new AssemblyGenerator(outputFile, dotnetVersion);
        }

        /// <summary>
        /// Emits one generated type for each entry of a parameter set, casting each enumerated item
        /// to T_CONT, and reports progress under progressText.
        /// </summary>
        private void GenerateParamTypes<T_SET, T_CONT>(T_SET paramContainer, uint count, string progressText, AssemblyGenerator generator) where T_SET : IEnumerable
        {
            // Same 3/4 scaling as for system variables. count is unsigned, so 0 gives an infinite
            // step instead of a division error. For 20 entries each step is 3.75.
            mSingleProgressStep = ((1.0f / count) * 100.0f) * 3.0f / 4.0f;
            mProgress = 0.0f;
            mLastReportedProgress = 0.0f;
            foreach (T_CONT typeContainer in paramContainer)
            {
                generator.GenerateParameterType<T_CONT>(typeContainer);
                mProgress += mSingleProgressStep;
                // Reports only after at least five points have accumulated since the last report.
                // With the 3.75 step for 20 entries, reports fall at 7.5, 15, 22.5 and so on, one
                // every second entry, ending at 75.
                if (mProgress - mLastReportedProgress >= 5)
                {
                    this.SubProcessProgressChanged(mProgress, progressText);
                    mLastReportedProgress = mProgress;
                }
            }

        }

        /// <summary>
        /// Builds and compiles one assembly holding the variables of a single file, chosen by its
        /// client handle, and passes the whole tree to each variable's generation.
        /// </summary>
        private void GenerateTypeLibrary(DatabaseInformation info,
                                         INamespace allVariables,
                                         int clientHandle,
                                         SysVarGenType sysVarGenType,
                                         DotNetVersionType dotnetVersion)
        {
            // Uses the same client-handle filter as GenerateTypes, so the steps add up to 75
            // percent. For 40 variables each step is 1.875; for zero variables the float division
            // gives an infinite step that is never added.
            int numVariables = CountVariables(allVariables, clientHandle);

            // A null or empty output name falls back to the assembly name derived from the source
            // file.
            string outputFile = String.IsNullOrEmpty(info.OutputFileName) ? GeneratorBase.GetAssemblyName(info.File) : info.OutputFileName;
            using (var generator = (AssemblyGenerator)CreateAssemblyGenerator(outputFile, dotnetVersion))
            {
                mSingleProgressStep = ((1.0f / numVariables) * 100.0f) * 3.0f / 4.0f; //each variable makes up 3/4 of the total progress
                mProgress = 0.0f;
                mLastReportedProgress = 0.0f;
                // Starts with an empty path, so top-level namespace names get no leading dot.
                StringBuilder path = new StringBuilder();
                GenerateTypes(path, allVariables, allVariables, clientHandle, generator, sysVarGenType);
                string[] dependencies;
                string file2compile = generator.FinishGeneration(out dependencies);
                this.CompileAssembly(file2compile, dependencies);
            }
            // Written after the generator is disposed and before the final 100 percent report.
            GeneratorBase.WriteGenerationID(outputFile, this.GetGenerationID(info));
            this.SubProcessProgressChanged(100.0f, outputFile);
        }

        /// <summary>
        /// Walks the namespace tree depth-first and keeps the dotted path of the enclosing named
        /// namespaces in one shared StringBuilder. Child namespaces are emitted before the
        /// namespace's own variables.
        /// </summary>
        private void GenerateTypes(StringBuilder parentPath,
                                   INamespace nameSpace,
                                   INamespace allVariables,
                                   int clientHandle,
                                   AssemblyGenerator generator,
                                   SysVarGenType sysVarGenType)
        {
            int origLength = parentPath.Length;
            // Unnamed namespaces add no segment. For the path 'A' and a child named 'B', the
            // builder becomes 'A.B'.
            if (!String.IsNullOrEmpty(nameSpace.Name))
            {
                if (origLength > 0)
                {
                    parentPath.Append(".");
                }
                parentPath.Append(nameSpace.Name);
            }

            foreach (INamespace subNameSpace in nameSpace.Subnamespaces)
            {
                GenerateTypes (parentPath, subNameSpace, allVariables, clientHandle, generator, sysVarGenType);
            }
            foreach (ISystemVariable sysVar in nameSpace.Variables)
            {
                // Every namespace is walked, but only variables read from the file being generated
                // are emitted.
                if (sysVar.ClientHandle == clientHandle)
                {
                    generator.GenerateSV(parentPath.ToString(), sysVar, allVariables, sysVarGenType);
                    mProgress += mSingleProgressStep;
                    // Uses the same five-point threshold as the parameter path, labelled with the
                    // variable name.
                    if (mProgress - mLastReportedProgress >= 5)
                    {
                        this.SubProcessProgressChanged(mProgress, sysVar.Name);
                        mLastReportedProgress = mProgress;
                    }

                }
            }
            // Undoes the append above, including the dot separator when the path was not empty, so
            // the shared builder returns to the parent's path. An unnamed namespace removes
            // nothing.
            parentPath.Remove(origLength, parentPath.Length - origLength);
        }

        /// <summary>
        /// Recursively counts the variables with the given client handle across the whole tree,
        /// using the same filter as GenerateTypes.
        /// </summary>
        private static int CountVariables (INamespace nameSpace, int clientHandle)
        {
            int count = 0;
            foreach (ISystemVariable sysVar in nameSpace.Variables)
            {
                if (sysVar.ClientHandle == clientHandle)
                {
                    count++;
                }
            }

            foreach (INamespace subNameSpace in nameSpace.Subnamespaces)
            {
                count += CountVariables(subNameSpace, clientHandle);
            }

            return count;
        }

        /// <summary>
        /// Progress state shared by GenerateParamTypes and GenerateTypes. Each generation pass
        /// resets all three fields before it starts.
        /// </summary>
        private float mLastReportedProgress;
        private float mSingleProgressStep;
        private float mProgress;
    }
}

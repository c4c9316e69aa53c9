using RSMinerve.RS.HydroObjects;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
namespace RSMinerve.RS
{
    /// <summary>
    /// Contract for RSTask object. Implements methods for external control of RS engine
    /// </summary>
    [ComVisible(true)]
    [Description("ITask")]
    public interface ITask
    {
        ///// <summary>
        ///// RS object is initialized
        ///// </summary>
        bool Initialized { get; }
        /// <summary>
        /// ITask is COM-visible, so early-bound COM clients depend on its member order and
        /// signatures. Add new members at the end and leave existing ones unchanged. The version
        /// comes back as text here, while GetReaderVersion returns a number.
        /// </summary>
        string GetAppVersion();
        /// <summary>
        /// This returns a double, so callers compare it numerically rather than as a version string
        /// like GetAppVersion.
        /// </summary>
        double GetReaderVersion();
        ///// <summary>
        ///// Start the calculation engine
        ///// </summary>
        ///// <param name="modelFullPath">RS file to open (.json format) In this method, the opening of the model is only possible if all IO are already in the model.</param>
        void Start(String modelFullPath, bool debug = false);


        //// ============================================ Methods to init model =====================================================
        ///// <summary>
        ///// If used, it must be called right before the "LoadDatasetAndSetDates" method
        ///// This send the time zone offset to the model
        ///// </summary>
        ///// <param name="timeOffset">time zone offset ("+00:00" or "-05:00", for example). "Z" as "Zulu" is also accepted.</param>
        void SetTimeZoneOffset(string timeOffset);
        /// <summary>
        /// Indicate the file to load as a database. 
        /// In this method, loading the database is only possible if the model has no dates (or is consistent with the database).
        /// </summary>
        /// <param name="inputDatasetFullPath">Path to the database file (.dst or jsonZip format)</param>
        void LoadDataset(String inputDatasetFullPath);
        /// <summary>
        /// Load the .jsonZip file to the model and define its date based on the dataset
        /// Do not works if data are missing (missing data tolerance = false)
        /// </summary>
        /// <param name="inputDatasetFullPath">Path to the database file (.dst or jsonZip format)</param>
        /// <param name="canBeginWithMissingData">Accept missing data at the beginning of the database</param>
        /// <param name="canEndWithMissingData">Accept missing data at the end of the database</param>
        void LoadDatasetAndSetDates(String inputDatasetFullPath, bool canBeginWithMissingData, bool canEndWithMissingData);
        /// <summary>
        /// Possibility to merge a .dst file to a already loaded database.
        /// This allows to combine automatically two datasets, for example one ".dst" and another ".jsonZip" file.
        /// Providing a dataset file for "forecasting" in a .dst file and a dataset file for "initialization" in a .jsonZip file for example.
        /// In this case, the two dataset must be sufficient to consider all data time intervals (from the simulation start date to the end date and from the beginning of the ini dataset to the simulation end date).
        /// </summary>
        /// <param name="baseDatasetFullPath">Path to the base database file (.dst or jsonZip format)</param>
        /// <param name="saveDataInDstFile">If the data will not be saved in the .dst format, the file will be saved as a jsonZip.</param>
        void MergeLoadedDataset(String baseDatasetFullPath, bool saveDataInDstFile);
        /// <summary>
        /// Possibility to load an IC file (.json) as initial conditions for the model
        /// </summary>
        /// <param name="icFileFullPath">Path to the IC file (.json format)</param>
        void LoadInitialConditionsFromFile(String icFileFullPath);
        /// <summary>
        /// Possibility to load an IC file (.json) as initial conditions for the model and create a copy of the file
        /// </summary>
        /// <param name="icFileFullPath">Path to the IC file (.json format)</param>
        /// <param name="saveFolder">Path to the folder to save the IC file (.json format)</param>
        /// <param name="showInitialDateInFileName">Include the date in the file name</param>
        void LoadInitialConditionsFromFileAndCopyFile(String icFileFullPath, String saveFolder, bool showInitialDateInFileName = true);
        /// <summary>
        /// Possibility to load an IC file (.json) as initial conditions for the model and move the file to another folder
        /// </summary>
        /// <param name="icFileFullPath">Path to the IC file (.json format)</param>
        /// <param name="saveFolder">Path to the folder to save the IC file (.json format)</param>
        /// <param name="showInitialDateInFileName">To be used in combination with .dst as a database, using a **init.jsonZip to use with restitution for example**</param>
        void LoadInitialConditionsFromFileAndMoveFile(String icFileFullPath, String saveFolder, bool showInitialDateInFileName = true);
        /// <summary>
        /// Possibility to use the .dst dataset as initial conditions for the model
        /// </summary>
        /// <param name="icDatasetFullPath">Path to the IC file (.dst or jsonZip format)</param>
        void LoadInitialConditionsFromDataset(String icDatasetFullPath);
        /// <summary>
        /// This sits with the initialization loaders, so it belongs after Start and before
        /// Simulate. Unlike the initial-condition loaders, it has no copy or move variant.
        /// </summary>
        void LoadParametersFromFile(String paramFileFullPath);
        /// <summary>
        /// It takes objectName on top of the objectType and optional zone used by the property
        /// setters, so a script can test for an object before changing it. As there, zone defaults
        /// to null.
        /// </summary>
        bool ObjectExists(string objectType, string objectName, string zone = null);

        //// ============================================ Methods to define simulation parameters =====================================================
        /// <summary>
        /// Setter for model dates
        /// </summary>
        /// <param name="startDate">Simulation start date in the format "YYYY-MM-DD HH:MM:SS"</param>
        /// <param name="endDate">Simulation end date in the format "YYYY-MM-DD HH:MM:SS"</param>
        void SetDates(String startDate, String endDate);
        /// <summary>
        /// Set the model start date
        /// </summary>
        /// <param name="startDate">Simulation start date in the format "YYYY-MM-DD HH:MM:SS"</param>
        void SetStartDate(String startDate);
        /// <summary>
        /// Set the model end date
        /// </summary>
        /// <param name="endDate">Simulation end date in the format "YYYY-MM-DD HH:MM:SS"</param>
        void SetEndDate(String endDate);
        /// <summary>
        /// Value and unit are both strings, and parsing and unit checks happen in the
        /// implementation, not in this contract. SetRecordingTimeStep takes the same pair.
        /// </summary>
        void SetSimulationTimeStep(String value, String unit);
        /// <summary>
        /// This takes the same string pair as SetSimulationTimeStep but is kept as a separate
        /// setting.
        /// </summary>
        void SetRecordingTimeStep(String value, String unit);
        /// <summary>
        /// The method arrives as a string rather than an ETPMethod, so COM callers need no enum
        /// type. The accepted spellings are defined by the implementation.
        /// </summary>
        void SetETPMethod(String etpMethod);
        /// <summary>
        /// This is also a string. The SpatialInterpolationMethod enum defines Thiessen and Shepard.
        /// </summary>
        void SetSpatialInterpolationMethod(String spatialInterpolationMethod);
        /// <summary>
        /// Coordinates arrive as strings, so their number format is handled by the implementation.
        /// </summary>
        void SetLongitudeAndLatitude(String longitude, String latitude);
        /// <summary>
        /// The value is a string like the other setters, and parsing is left to the implementation.
        /// </summary>
        void SetUniformETPValue(String value);

        //// ============================================ Methods to change model parameters =====================================================
        /// <summary>
        /// Defines/changes the value of a specific parameter of the model ("Evapotranspiration" for example)
        /// </summary>
        /// <param name="objectType">HydroObject type</param>
        /// <param name="propertyName">Parameter name (display name in the RSMinerve software)</param>
        /// <param name="value">Value to change (string)</param>
        /// <param name="zone">Zone of the parameter (optionnal in most cases)</param>
        void DefineModelProperties(string objectType, string propertyName, string value, string zone = null);

        /// <summary>
        /// Update the scale and shift values of a parameter
        /// </summary>
        /// <param name="objectType">HydroObject type</param>
        /// <param name="propertyName">Parameter name (display name in the RSMinerve software)</param>
        /// <param name="scale">Scale of the value to change (string)</param>
        /// <param name="shift">Shift of the value to change (string)</param>
        /// <param name="linkedPropertyName">Parameter connected to the objectType of the model, name of the parameter</param>
        /// <param name="zone">Zone of the parameter (optionnal in most cases)</param>
        /// <param name="objectName">Optional. Used for Element parameter. Set the name attribute of the object to modify</param>
        void UpdateModelProperties(string objectType, string propertyName, string scale, string shift, string linkedPropertyName = null, string zone = null, string objectName = null);
        /// <summary>
        /// Update the scale and shift values of a parameter plus lower and upper bounds
        /// (bounds are considered only if isVariable is true for the considered parameter)
        /// </summary>
        /// <param name="objectType">HydroObject type</param>
        /// <param name="propertyName">Parameter name (display name in the RSMinerve software)</param>
        /// <param name="scale">Scale of the value to change (string)</param>
        /// <param name="shift">Shift of the value to change (string)</param>
        /// <param name="linkedPropertyName">Parameter connected to the objectType of the model, name of the parameter</param>
        /// <param name="upperBoundRatio">Ratio of the upper bound to the parameter value (i.e. upperBoundRatio*parameterValue). Optional (can be null). When not null, the value date must be numerical without the culture.</param>
        /// <param name="lowerBoundRatio">Ratio of the lower bound to the parameter value (i.e. lowerBoundRatio*parameterValue). Optional (can be null). When not null, the value date must be numerical without the culture.</param>
        /// <param name="zone">Zone of the parameter (optionnal in most cases)</param>
        /// <param name="objectName">Optional. Used for Element parameter. Set the name attribute of the object to modify</param>
        void UpdateModelPropertiesBounds(string objectType, string propertyName, string scale, string shift, string linkedPropertyName = null, string upperBoundRatio = null, string lowerBoundRatio = null, string zone = null, string objectName = null);
        /// <summary>
        /// Define/changes consequence coefficients of a rule defined in a Planner (TR / LCA rules)
        /// </summary>
        /// <param name="plannerName">Planner/Regulation Name</param>
        /// <param name="ruleName">Rule Name, inside the Planner/Regulation</param>
        /// <param name="coefA">Coefficient A to change (string)</param>
        /// <param name="coefB">Coefficient B to change (string)</param>
        void SetOutputRatioCoeffsInPlanner(string plannerName, string ruleName, string coefA, string coefB);
        /// <summary>
        /// Define/changes a condition (If part) of a rule defined in a Planner (TR / LCA rules)
        /// </summary>
        /// <param name="plannerName">Planner/Regulation Name</param>
        /// <param name="ruleName">Rule Name, inside the Planner/Regulation</param>
        /// <param name="conditionName">Condition Name, inside the Rule</param>
        /// <param name="value">Value of the Condition (string)</param>
        void SetConditionThresholdInPlanner(string plannerName, string ruleName, string conditionName, string value);

        /// <summary>
        /// There are seven flags, one per day slot of the rule, with no defaults, so every caller
        /// passes all seven. Which weekday day1 means is not fixed by this contract.
        /// </summary>
        void SetDaysInPlanner(string plannerName, string ruleName, bool day1, bool day2, bool day3, bool day4, bool day5, bool day6, bool day7);

        /// <summary>
        /// Both hours are strings like the other planner values, and both ends are required.
        /// </summary>
        void SetHoursInPlanner(string plannerName, string ruleName, string startHour, string endHour);



        //// ============================================ Methods to save the model pre-simulation =====================================================
        /// <summary>
        /// Save the html pre-simulation report
        /// </summary>
        /// <param name="preSimulationReportFullPath">Path to the html pre-simulation report file to save</param>
        void SavePreSimulationReportAs(String preSimulationReportFullPath);
        /// <summary>
        /// Save the html pre-simulation report in a predefined folder automatically
        /// </summary>
        /// <param name="saveFolder">Path to the folder to save the file</param>
        /// <param name="referenceName">Reference name of the file, to add to the simulation start and end dates</param>
        /// <param name="showInitialDateInFileName">Add the start date in the filename</param>
        /// <param name="zipFile">Zip all the files</param>
        void SavePreSimulationReport(String saveFolder, String referenceName, bool showInitialDateInFileName = true, bool zipFile = false);


        /// <summary>
        /// The section order is the call order. The pre-simulation saves above come before this
        /// call, and the post-simulation saves, exports and value reads below work on its results.
        /// </summary>
        void Simulate();

        //// ============================================ Methods to save the model after the simulation =====================================================
        /// <summary>
        /// Save the html post-simulation report
        /// </summary>
        /// <param name="postSimulationReportFullPath">Path to the html post-simulation report file to save</param>
        void SavePostSimulationReportAs(String postSimulationReportFullPath);
        /// <summary>
        /// Save the html post-simulation report in a predefined folder automatically
        /// </summary>
        /// <param name="saveFolder">Path to the folder to save the file</param>
        /// <param name="referenceName">Reference name of the file, to add to the simulation start and end dates</param>
        /// <param name="showInitialDateInFileName">Add the start date in the filename</param>
        /// <param name="zipFile">Zip all the files</param>
        void SavePostSimulationReport(String saveFolder, String referenceName, bool showInitialDateInFileName = true, bool zipFile = false);
        /// <summary>
        /// Save the RS model file as a (.json format)
        /// </summary>
        /// <param name="modelFullPath">Path to the RS model file to save</param>
        void SaveModelAs(String modelFullPath);
        /// <summary>
        /// Save the RS model file as a (.json format) in the currently opened model.
        /// Replace the model in the opened directory.
        /// </summary>
        void SaveModel();
        /// <summary>
        /// Save the RS model initial conditions part only (.json format)
        /// </summary>
        /// <param name="initialConditionsFullPath">Initial conditions file name to save</param>
        void SaveInitialConditionsAs(String initialConditionsFullPath);
        /// <summary>
        /// Save the RS model initial conditions file in a predefined folder automatically
        /// </summary>
        /// <param name="saveFolder">Path to the folder to save the file</param>
        /// <param name="referenceName">Reference name of the file, to add to the simulation start and end dates</param>
        /// <param name="showInitialDateInFileName">Add the start date in the filename</param>
        void SaveInitialConditions(String saveFolder, String referenceName, bool showInitialDateInFileName = true);
        /// <summary>
        /// Save the RS model final conditions part only (.json format)
        /// </summary>
        /// <param name="finalConditionsFullPath">Final conditions file name to save</param>
        void SaveFinalConditionsAs(String finalConditionsFullPath);
        /// <summary>
        /// Save the RS model final conditions file in a predefined folder automatically
        /// </summary>
        /// <param name="saveFolder">Path to the folder to save the file</param>
        /// <param name="referenceName">Reference name of the file, to add to the simulation start and end dates</param>
        /// <param name="showInitialDateInFileName">Add the start date in the filename</param>
        /// <param name="zipFile">Zip all the files</param>
        void SaveFinalConditions(String saveFolder, String referenceName, bool showInitialDateInFileName = true, bool zipFile = false);
        /// <summary>
        /// Save the RS model parameter file as a (.json format)
        /// </summary>
        /// <param name="parametersFullPath">Parameters file name to save</param>
        void SaveParametersAs(String parametersFullPath);
        /// <summary>
        /// Save the RS model parameters file in a predefined folder automatically
        /// </summary>
        /// <param name="saveFolder">Path to the folder to save the file</param>
        /// <param name="referenceName">Reference name of the file, to add to the simulation start and end dates</param>
        void SaveParameters(String saveFolder, String referenceName);


        //// ============================================ Methods to save the full results of the model =====================================================

        /// <summary>
        /// Save the dataset file (.jsonZip format)
        /// </summary>
        /// <param name="resultsDatasetFullPath">Dataset file in .json.zip or .dst to save</param>
        /// <param name="saveDataInDstFile">If the data will not be saved in the .dst format, the file will be saved as a jsonZip.</param>

        void SaveFullResultsAs(String resultsDatasetFullPath, bool saveDataInDstFile);
        /// <summary>
        /// Save the dataset file (.jsonZip format) in a predefined folder automatically
        /// </summary>
        /// <param name="saveFolder">Path to the folder to save the file</param>
        /// <param name="referenceName">Reference name of the file, to add to the simulation start and end dates</param>
        /// <param name="saveDataInDstFile">If the data will not be saved in the .dst format, the file will be saved as a jsonZip.</param>
        /// <param name="showDurationInFileName">Add the simulation start and end dates to the filename</param>
        /// <param name="showInitialDateInFileName">Add the start date in the filename</param>
        /// <param name="zipFiles">Zip all the files</param>
        void SaveFullResults(String saveFolder, String referenceName, bool saveDataInDstFile, bool showDurationInFileName, bool showInitialDateInFileName = true, bool zipFiles = false);

        /// <summary>
        /// Save the dataset file (.jsonZip format)
        /// </summary>
        /// <param name="resultsDatasetFullPath">Dataset file in .json.zip or .dst to save</param>
        /// <param name="saveDataInDstFile">If the data will not be saved in the .dst format, the file will be saved as a jsonZip.</param>

        void SaveInitializationDatasetAs(String resultsDatasetFullPath, bool saveDataInDstFile);
        /// <summary>
        /// Save the dataset file (.jsonZip format) in a predefined folder automatically
        /// </summary>
        /// <param name="saveFolder">Path to the folder to save the file</param>
        /// <param name="referenceName">Reference name of the file, to add to the simulation start and end dates</param>
        /// <param name="saveDataInDstFile">If the data will not be saved in the .dst format, the file will be saved as a jsonZip.</param>
        /// <param name="showDurationInFileName">Add the simulation start and end dates to the filename</param>
        /// <param name="showInitialDateInFileName">Add the start date in the filename</param>
        void SaveInitializationDataset(String saveFolder, String referenceName, bool saveDataInDstFile, bool showDurationInFileName, bool showInitialDateInFileName = true);

        //// ============================================ Methods to save the partial results of the model =====================================================
        /// <summary>
        /// Save the selection dataset file (.jsonZip format)
        /// </summary>
        /// <param name="selectionResultsDatasetFullPath">Selection Dataset file in .json.zip or .dst to save</param>
        /// <param name="saveDataInDstFile">If the data will not be saved in the .dst format, the file will be saved as a jsonZip.</param>
        /// <param name="selectionName">Name of the result dataset selection to save</param>
        void SaveSelectionResultsAs(String selectionResultsDatasetFullPath, bool saveDataInDstFile, string selectionName);
        /// <summary>
        /// Save the selection dataset file (.jsonZip format) in a predefined folder automatically
        /// </summary>
        /// <param name="saveFolder">Path to the folder to save the file</param>
        /// <param name="referenceName">Reference name of the file, to add to the simulation start and end dates</param>
        /// <param name="saveDataInDstFile">If the data will not be saved in the .dst format, the file will be saved as a jsonZip.</param>
        /// <param name="selectionName">Name of the result dataset selection to save</param>
        /// <param name="showDurationInFileName">Add the simulation start and end dates to the filename</param>
        /// <param name="showInitialDateInFileName">Add the start date in the filename</param>
        /// <param name="zipFiles">Zip all the files</param>
        void SaveSelectionResults(String saveFolder, String referenceName, bool saveDataInDstFile, String selectionName, bool showDurationInFileName, bool showInitialDateInFileName = true, bool zipFiles = false);

        /// <summary>
        /// Merge dataset for full results (.jsonZip format)
        /// </summary>
        /// <param name="resultsDatasetFullPath">Dataset file in .json.zip or .dst to save</param>
        /// <param name="saveDataInDstFile">If the data will not be saved in the .dst format, the file will be saved as a jsonZip.</param>
        void MergeFullResults(String resultsDatasetFullPath, bool saveDataInDstFile);
        /// <summary>
        /// Merge dataset for selection results (.jsonZip format)
        /// </summary>
        /// <param name="selectionResultsDatasetFullPath">Selection Dataset file in .json.zip or .dst to save</param>
        /// <param name="saveDataInDstFile">If the data will not be saved in the .dst format, the file will be saved as a jsonZip.</param>
        /// <param name="selectionName">Name of the result dataset selection to save</param>
        void MergeSelectionResults(String selectionResultsDatasetFullPath, bool saveDataInDstFile, String selectionName);

        /// <summary>
        /// Unlike MergeDatasetsAs, this takes no output path, so the caller does not choose where
        /// the merged data is written.
        /// </summary>
        void MergeDatasetByKey(String sourceDatasetFullPath, String updateDatasetFullPath);

        /// <summary>
        /// It uses the same two paths as MergeDatasetByKey, plus a merge flag that defaults to
        /// true.
        /// </summary>
        void MergeDatasets(String sourceDatasetFullPath, String updateDatasetFullPath, bool merge = true);

        /// <summary>
        /// Here saveDataInDstFile defaults to true, while the other save and merge methods require
        /// it explicitly. The result goes to nMergedDatasetFullPath.
        /// </summary>
        void MergeDatasetsAs(String nDataset1, String nDataset2, String nMergedDatasetFullPath, bool merge = true, bool saveDataInDstFile = true);

        //// ============================================ Methods to export the full results of the model in xls format =====================================================
        /// <summary>
        /// Export the full results dataset to .xlsx format.
        /// </summary>
        /// <param name="resultsDatasetFullPath">Dataset file in .xlsx to save</param>
        void ExportFullResultsAs(String resultsDatasetFullPath);
        /// <summary>
        /// Export the full results dataset to .xlsx format in a predefined folder automatically
        /// </summary>
        /// <param name="saveFolder">Path to the folder to save the file</param>
        /// <param name="referenceName">Reference name of the file, to add to the simulation start and end dates</param>
        /// <param name="fileExtension">CSV fileExtension to export sub-csv files (".csv", ".txt")</param>
        /// <param name="showDurationInFileName">Add the simulation start and end dates to the filename</param>
        /// <param name="showInitialDateInFileName">Add the start date in the filename</param>
        /// <param name="zipFiles">Zip all the files</param>
        void ExportFullResults(String saveFolder, String referenceName, string fileExtension, bool showDurationInFileName, bool showInitialDateInFileName = true, bool zipFiles = false);

        /// <summary>
        /// Export the initialization datasets to .xlsx format.
        /// </summary>
        /// <param name="resultsDatasetFullPath">Dataset file in .xlsx to save</param>
        void ExportInitializationDatasetAs(String resultsDatasetFullPath);
        /// <summary>
        /// Export the initialization datasets to .xlsx format in a predefined folder automatically.
        /// </summary>
        /// <param name="saveFolder">Path to the folder to save the file</param>
        /// <param name="referenceName">Reference name of the file, to add to the simulation start and end dates</param>
        /// <param name="fileExtension">CSV fileExtension to export sub-csv files (".csv", ".txt")</param>
        /// <param name="showDurationInFileName">Add the simulation start and end dates to the filename</param>
        /// <param name="showInitialDateInFileName">Add the start date in the filename</param>
        void ExportInitializationDataset(String saveFolder, String referenceName, string fileExtension, bool showDurationInFileName, bool showInitialDateInFileName = true);

        /// <summary>
        /// Export the selection of results of the dataset to .xlsx format.
        /// </summary>
        /// <param name="selectionResultsDatasetFullPath">Dataset file in .xlsx to save</param>
        /// <param name="selectionName">Name of the result dataset selection to save</param>
        void ExportSelectionResultsAs(String selectionResultsDatasetFullPath, string selectionName);
        /// <summary>
        /// Export the selection of results of the dataset to .xlsx format in a predefined folder automatically.
        /// </summary>
        /// <param name="saveFolder">Path to the folder to save the file</param>
        /// <param name="referenceName">Reference name of the file, to add to the simulation start and end dates</param>
        /// <param name="fileExtension">CSV fileExtension to export sub-csv files (".csv", ".txt")</param>
        /// <param name="selectionName">Name of the result dataset selection to save</param>
        /// <param name="showDurationInFileName">Add the simulation start and end dates to the filename</param>
        /// <param name="showInitialDateInFileName">Add the start date in the filename</param>
        /// <param name="zipFiles">Zip all the files</param>
        void ExportSelectionResults(String saveFolder, String referenceName, string fileExtension, string selectionName, bool showDurationInFileName, bool showInitialDateInFileName = true, bool zipFiles = false);

        //// ============================================ Methods to export any results of the model =====================================================
        /// <summary>
        /// Export the desired results to a directory with file format: .xlsx, .csv and / or .json format.
        /// It is useful to generate temporaries data, like Tasks for remote server execution tasks.
        /// </summary>
        /// <param name="selectionFileFullPath">Result dataset file to save without extension, extension is part of export format required</param>
        /// <param name="selectionName">Name of the result dataset selection to save</param>
        void ExportResultsTo(string selectionFileFullPath, String selectionName, bool zipFile = false);

        // ====================================== Methods to Extract Data from Input parameters / Outputs =============================================================

        /// <summary>
        /// Method to get a propety value
        /// </summary>
        /// <param name="objectType">HydroObject type</param>
        /// <param name="propertyName">Parameter name (display name in the RSMinerve software)</param>
        /// <param name="zone">Zone of the parameter (optionnal in most cases)</param>
        double GetPropertyValue(string objectType, string propertyName, string zone = null);
        /// <summary>
        /// Method to get an indicator value
        /// </summary>
        /// <param name="indicatorName">indicator name</param>
        /// <param name="objectName">HydroObject to which the indicator belongs to are define</param>
        double GetIndicatorValue(string indicatorName, string objectName);

        /// <summary>
        /// Method to get an additional indicator value
        /// </summary>
        /// <param name="additionalIndicatorName">additional indicator name</param>
        /// <param name="objectName">HydroObject to which the indicator belongs to are define</param>
        double GetAdditionalIndicatorValue(string additionalIndicatorName, string objectName);

        /// <summary>
        /// Return the initial date of the data file
        /// </summary>
        /// <returns>Initial date as string (format YYYY-mm-dd HH:mm:ss)</returns>
        String GetStartDateFromModelAsString();

        /// <summary>
        /// Return the end date of the data file
        /// </summary>
        /// <returns>End date as string (format YYYY-mm-dd HH:mm:ss)</returns>
        String GetEndDateFromModelAsString();

        /// <summary>
        /// Return the initial date of the data file (dataset)
        /// </summary>
        /// <param name="datasetFullPath">Path to the database file (.dst or jsonZip format)</param>
        /// <param name="canBeginWithMissingData">Accept missing data at the beginning of the database</param>
        /// <returns>Initial date as string (format YYYY-mm-dd HH:mm:ss)</returns>
        String GetStartDateFromDatasetAsString(String datasetFullPath, bool canBeginWithMissingData);

        /// <summary>
        /// Return the end date of the data file (dataset)
        /// </summary>
        /// <param name="datasetFullPath">Path to the database file (.dst or jsonZip format)</param>
        /// <param name="canEndWithMissingData">Accept missing data at the end of the database</param>
        /// <returns>End date as string (format YYYY-mm-dd HH:mm:ss)</returns>
        String GetEndDateFromDatasetAsString(String datasetFullPath, bool canEndWithMissingData);

        /// <summary>
        /// Return the dates of the ic file
        /// </summary>
        /// <param name="icFileFullPath">Path to the initial condition file (.dst or jsonZip format)</param>
        /// <returns>A date as string if exist or empty strinv if no initial date defined in the ic file.</returns>
        String GetICDateFromICFileAsString(String icFileFullPath);

        /// <summary>
        /// Same method as <see cref="GetStartDateFromModelAsString"/>, but with DateTime as value.
        /// </summary>
        DateTime GetStartDateFromModel();

        /// <summary>
        /// Same method as <see cref="GetEndDateFromModelAsString"/>, but with DateTime as value.
        /// </summary>
        DateTime GetEndDateFromModel();

        /// <summary>
        /// Same method as <see cref="GetStartDateFromDatasetAsString"/>, but with DateTime as value.
        /// </summary>
        DateTime GetStartDateFromDataset(String datasetFullPath, bool canBeginWithMissingData);

        /// <summary>
        /// Same method as <see cref="GetEndDateFromDatasetAsString"/>, but with DateTime as value.
        /// </summary>
        DateTime GetEndDateFromDataset(String datasetFullPath, bool canEndWithMissingData);

        /// <summary>
        /// Same method as <see cref="GetICDateFromICFileAsString"/>, but with DateTime as value.
        /// </summary>
        DateTime? GetICDateFromICFile(String icFileFullPath);


        // ====================================== Methods to Load Calibrations of input parameters / Outputs =============================================================
        /// <summary>
        /// Load the calibration config in the current model
        /// </summary>
        void LoadCalibrationsInModel();

        /// <summary>
        /// This takes an explicit file, whereas LoadCalibrationsInModel takes no path.
        /// </summary>
        void LoadCalibrationsByFile(string filePath);

        /// <summary>
        /// This has no configName to narrow it, so it covers every calibration configuration.
        /// </summary>
        void SaveAllCalibrationsInModel();

        /// <summary>
        /// configName selects a single configuration. The log is written to logFilePath, and
        /// deleteLogAfter decides whether that file is kept.
        /// </summary>
        void RunCalibration(String configName, String logFilePath, bool deleteLogAfter);

        /// <summary>
        /// It takes the same log arguments as RunCalibration but no configName, so it runs every
        /// configuration.
        /// </summary>
        void RunAllCalibrations(String logFilePath, bool deleteLogAfter);

        /// <summary>
        /// This exports one configuration to one file, whereas ExportAllCalibrationsResults writes
        /// to a folder.
        /// </summary>
        void ExportCalibrationResults(String configName, String resultFilePath);

        void ExportAllCalibrationsResults(String resultFolderPath);

        /// <summary>
        /// Dates here are set per configName, apart from the model dates set by SetDates.
        /// </summary>
        void SetCalibrationDates(String configName, String startDate, String endDate);

        // ====================================== Other methods to activate the model and manage the code  =============================================================
        /// <summary>
        /// Stops the calculation engine
        /// </summary>
        void Stop();

        /// <summary>
        /// This takes a full file path, unlike the save methods that build names from a folder and
        /// a reference name.
        /// </summary>
        void RemoveFile(string fileFullPath);

        void LevelStructure(string fileFullPath);
    }
}

/*
 * Plain data holders with public fields and no behavior: one describes a detected item and its
 * suggested action, the other reports the outcome of one performed operation.
 */
using System;

namespace FenroVo.WDRT.Agent
{
    public sealed class WdrtFinding
    {
        public string Id;
        public string EngineModule;
        public string Category;
        public string ItemName;
        public string TargetLocation;
        public string Publisher;
        public string Version;
        public string RiskLevel;
        public string RecommendedAction;
        public bool RequiresElevation;
    }

    public sealed class WdrtActionResult
    {
        public string ActionId;
        public string OperationType;
        public string TargetPath;
        public string Status;
        public string Message;
    }
}

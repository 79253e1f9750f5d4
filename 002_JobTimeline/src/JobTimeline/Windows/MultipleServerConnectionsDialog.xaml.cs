namespace AgentJobVisibility.App.Windows;

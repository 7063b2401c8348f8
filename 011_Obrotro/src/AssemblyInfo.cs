using System.Reflection;

[assembly: AssemblyCompany("Obrotro Systems, Inc.")]
[assembly: AssemblyProduct("XenApp and XenDesktop")]

#if VAC_UNIT_TEST
[assembly: AssemblyConfiguration("UNIT_TEST")]
#endif

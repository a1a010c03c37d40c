# Stops and deletes the Windows service GuardianService (run as Administrator).
sc.exe stop GuardianService
sc.exe delete GuardianService

namespace ZaltaTro.Core.Infra;

/// <summary>
/// NAS 디스크 정보 (RAID / 스토리지 풀 멤버)
/// </summary>
public record NasDisk(
    int? Slot,                // 디스크 슬롯 번호
    string Name,              // 디스크 이름
    string Status,            // 정상 / 경고 / 오류 / 초기화
    string SmartStatus,       // 정상 / 주의 / 오류
    double? TemperatureC,     // 온도 (섭씨, nullable)
    string? Model,            // 모델명
    string? Serial,           // 시리얼 번호
    double? CapacityBytes,    // 용량 (바이트, float64 — 큰 디스크에서 int32 오버플로우 방어)
    string? CapacityLabel,    // 용량 표시 문자열 (예: "1 GB")
    string? DiskType          // HDD / SSD / NVMe
);

/// <summary>
/// NAS 장치 등록 요청 (POST /api/nas/devices)
/// </summary>
public record NasDeviceCreate(
    string Name,                 // 장치 이름
    string Vendor,               // 벤더 ("slf","synology","qnap","dell","mikrotik","other")
    string? Model = null,        // 모델명 (선택)
    string? Ip = null            // IP 주소 (선택)
);

/// <summary>
/// NAS 알림 항목 (메트릭 임계치 초과)
/// </summary>
public record NasAlert(
    string Name,             // 장치 이름
    string Ip,               // 장치 IP
    string MetricKey,        // 메트릭 키 (예: "temp", "disk_usage")
    double? Value,           // 현재 값
    string Unit,             // 단위 (예: "C", "%")
    string RecordedAt,       // 기록 시각 (ISO 8601)
    double? Threshold = null,// 임계치 (선택)
    int? DeviceId = null     // 장치 ID (선택)
);

/// <summary>
/// NAS 백업 잡 정보
/// </summary>
public record NasBackupJob(
    int Id,                  // 잡 ID
    int DeviceId,            // 장치 ID
    string JobName,          // 잡 이름
    string JobType,          // "rsync","hyper-backup","snapshot","duplicati"
    string Status,           // "running","success","failed","pending"
    string? LastRun,         // 마지막 실행 시각 (ISO 8601, null 가능)
    string? NextRun,         // 다음 실행 예정 시각 (null 가능)
    long? SizeBytes,         // 백업 크기 (바이트)
    int? DurationSeconds,    // 실행 소요 시간 (초)
    string? ErrorMessage,    // 오류 메시지 (null 가능)
    string CreatedAt,        // 생성 시각
    string UpdatedAt         // 수정 시각
);
